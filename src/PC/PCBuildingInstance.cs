/*
 * Runtime state of one placed building on a grid structure: it keeps its PCBuilding archetype, one
 * function instance per archetype function with exactly one marked active, and optional helpers
 * (cluster info, traits, usage slots, notifications, warehouse and request-accessibility
 * controllers, derelict modules, closure data). Initialize ties it to a PCStructureInstance and
 * then runs OptionalInitialization either at once or later, when the structure raises its
 * lazy-initialization event. Switching functions goes through ActivateFunction, which moves
 * workforces across, pauses the old function and re-registers with the building mode. Disposal
 * unhooks every subscription made during setup, informs the structure and archetype, clears
 * functions and reports telemetry. The rest answers gameplay and UI queries: storage range,
 * deconstruction eligibility, production and demand, and per-category citizen status counts for
 * the needs filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using I2.Loc;
using Newtonsoft.Json;
using PC.Buildings;
using PC.Extensions;
using PC.Logistics;
using PC.TerrainGrid;
using PC.Traits;
using UnityEngine;
using UnityEngine.UI;
using IXRANEX;
using Zenject;
using PC.Citizens;
using PC.Citizens.Needs;

namespace PC
{
    /// <summary>
    /// One instance per built building, parented under its structure instance; most state is
    /// serialized under short JSON property names, which are the save-file keys, so renaming them
    /// changes what existing saves load into.
    /// </summary>
    public class PCBuildingInstance : PCStructureContent, IBuildableInstance, IVisibleArchetype, IDisposableInstance,
        IWorkforceProvider, IPCBuildingServiceGridRangeInfoProvider, IDeconstructableInstance, IPCUsageSlotsProvider,
        ITimeClient, IPCLogisticPriorityProvider, IStructureDetailsProvider, ILogisticPoint, IPCMovableBuilding
    {
        /// <summary>
        /// Services filled in by Zenject injection; none of them is serialized, and they are used
        /// from Initialize onward.
        /// </summary>
        [Inject] private IGameManager GameManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCScavengeRequestsManager ScavengeRequestsManager;
        [Inject] private IResourceRequestManager ResourceRequestManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCBuildingModesManager BuildingModesManager;
        [Inject] private PCResourceSet.Factory ResourceSetFactory;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject] private PCDepositGroupManager DepositGroupManager;
        [Inject] private PCConstructionsRequestsManager ConstructionsRequestsManager;

        /// <summary>
        /// Set once in Initialize and never reassigned here; nearly every query delegates to it.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "B")]
        public PCBuilding Building { get; private set; }

        /// <summary>
        /// Copied from the archetype's asset data in Initialize and afterwards changed only by
        /// SetDeconstructable; IsDeconstructable checks it before anything else.
        /// </summary>
        [SerializeField] [JsonProperty(PropertyName = "DEC")]
        private bool Deconstructable;

        /// <summary>
        /// Non-null exactly while IsDuringDeconstruction is true; DeconstructBuilding sets it, and
        /// cancelling or disposing the matching command clears it.
        /// </summary>
        [JsonProperty(PropertyName = "BDC")] public PCDeconstructionCommand BuildingDeconstructionCommand;

        /// <summary>
        /// Created only in OptionalInitialization when the computed slot count is above zero, so it
        /// can stay null and callers test it before use.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "CUS")]
        private PCStructureContentUsageSlots CitizensUsageSlots;

        /// <summary>
        /// Created in OptionalInitialization and disposed in OnDisposed, so it stays null until
        /// optional or lazy initialization has run.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "LP")]
        private PCLogisticPriority _LogisticPriority;

        /// <summary>
        /// Written only by OnResourceGatheringWorkforceChanged; Pause and OnDisposed force it back
        /// to false.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "RGWA")]
        private bool ResourceGatheringWorkforceActivated;

        /// <summary>
        /// Written only by OnCollectionAreaManagingChanged, which raises its event only when the
        /// value actually flips.
        /// </summary>
        [SerializeField]
        [JsonProperty(PropertyName = "CAMA")]
        private bool CollectionAreaManagingActivated;

        /// <summary>
        /// These events carry no JsonProperty, so their subscribers are never written to saves; the
        /// events further down do mark their backing fields with JsonProperty keys.
        /// </summary>
        public event Action<bool, bool, bool> EventNonSerializedCollectionAreaManagingChanged;
        public event Action<bool, bool> EventNonSerializedResourceGatheringWorkforceChanged;
        public event Action<bool> EventNonSerializedHighlightChanged;

        public event Action<PCDepositGroup> EventNonSerializedAddedToDepositGroup;
        public event Action<PCDepositGroup> EventNonSerializedRemovedFromDepositGroup;

        public event Action EventNonSerializedDeconstructableChanged;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "ESP")]
        public event Action<string, bool> ServiceProvidedEvent;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EFA")]
        public event Action EventFunctionActivated;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EP")]
        public event Action EventPaused;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EU")]
        public event Action EventUnpaused;

        /// <summary>
        /// A building instance always reports itself as not a visible structure, whatever its
        /// state.
        /// </summary>
        public bool IsVisibleStructure()
        {
            return false;
        }

        #region CITIZEN_PERCEPTION

        /// <summary>
        /// Scratch map from status to citizen count, rebuilt on each
        /// GetCurrentStatusDataCountsByCategory call; it is never saved and holds nothing between
        /// calls.
        /// </summary>
        [JsonIgnore]
        private Dictionary<PCCitizenStatusInstance, SampleIntValue> CitizenStatusInstanceToCount = new();

        #endregion

        #region IBuildableInstance

        /// <summary>
        /// Comes straight from the owning structure instance, so it is only valid after Initialize
        /// has set StructureInstance.
        /// </summary>
        public Vector3 VisualPosition => StructureInstance.VisualPosition;

        /// <summary>
        /// Always false here: this instance never reports an ongoing construction.
        /// </summary>
        public bool IsDuringConstruction => false;

        #endregion

        #region FUNCTIONS

        /// <summary>
        /// Filled in InitializeFunctionsAndWorkforce in the same order as Building.Functions, so
        /// ActivateFunctionByID indexes follow the archetype's order; OverrideFunctionWithDefault
        /// replaces the list with a single entry.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "F")]
        public List<PCBuildingFunctionAbstract> Functions { get; private set; } = new();

        /// <summary>
        /// One of the entries in Functions, or null briefly while functions are created or cleared.
        /// </summary>
        [field: SerializeField] [field: JsonProperty(PropertyName = "AF")] public PCBuildingFunctionAbstract ActiveFunction { get; private set; }

        /// <summary>
        /// Empty until GetCachedLocalizedName first runs; after that it is never refreshed by this
        /// class.
        /// </summary>
        private string CachedLocalizedName = "";

        #endregion

        /// <summary>
        /// Always created in Initialize, so IsInCluster and IsDeconstructable can read
        /// ClusterInfo.Cluster without a null check on ClusterInfo.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "C")]
        public PCBuildingInstanceClusterInfo ClusterInfo { get; private set; }

        #region WORKFORCE

        /// <summary>
        /// Returns the first workforce of the active function when that function has a workforce
        /// list, and null for any other kind of function or when none is active; indexing [0]
        /// throws if the list exists but is empty.
        /// </summary>
        public PCCitizenWorkforce GetPrimaryWorkforce()
        {
            return (ActiveFunction as PCBuildingFunctionWithWorkforces)?.Workforces[0];
        }

        /// <summary>
        /// Null whenever the active function isn't a PCBuildingFunctionWithWorkforces, including
        /// when no function is active.
        /// </summary>
        public IReadOnlyList<PCCitizenWorkforce> GetWorkforces()
        {
            return (ActiveFunction as PCBuildingFunctionWithWorkforces)?.Workforces;
        }

        /// <summary>
        /// Created in Initialize only when the archetype has construction materials; otherwise it
        /// stays null.
        /// </summary>
        [field: SerializeField] [field: JsonProperty(PropertyName = "CP")] public PCResourceSet ConstructionProducts { get; private set; }

        /// <summary>
        /// Construction products scaled by the archetype's dismantle factor; built in Initialize
        /// and rebuilt by RecountDeconstructionProducts.
        /// </summary>
        [field: SerializeField] [field: JsonProperty(PropertyName = "DP")] public PCResourceSet DeconstructionProducts { get; private set; }

        #endregion

        #region LOGISTIC

        /// <summary>
        /// Read through the structure instance on each access rather than stored here.
        /// </summary>
        public PCLogisticPoint LogisticPoint => GetStructureInstance().LogisticPoint;

        #endregion

        /// <summary>
        /// Can return null when the active function produced no usage slots during optional
        /// initialization.
        /// </summary>
        public PCStructureContentUsageSlots GetUsageSlots()
        {
            return CitizensUsageSlots;
        }

        /// <summary>
        /// Created in OptionalInitialization with the Porter constraint when NeedPorters is true,
        /// or with the Scavenger constraint for group-deposit buildings; otherwise null.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "WSC")]
        public PCWarehouseStateController WarehouseStateController { get; private set; }

        /// <summary>
        /// Same two cases as WarehouseStateController, except that in the group-deposit case it
        /// also needs at least one workforce to exist.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "RASC")]
        public PCRequestAccessibilityStateController RequestAccessibilityStateController { get; private set; }

        #region Traits BuildingInstance

        /// <summary>
        /// Exists only when the archetype has its own traits manager; RecountUsageSlots adds its
        /// usage-slot modifier when present.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "BITM")]
        public PCTraitsManagerBuildingInstance BuildingInstanceTraitsManager { get; private set; }

        #endregion

        /// <summary>
        /// Created only for buildings that CanBeInIdleState or CanBeInOverworkState; OnTick,
        /// OnGameLoaded and OnDisposed all test it first.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "BINH")]
        public PCBuildingInstanceNotificationsHandler NotificationsHandler { get; private set; }

        /// <summary>
        /// Null until OptionalInitialization has created the priority.
        /// </summary>
        public PCLogisticPriority LogisticPriority => _LogisticPriority;

        /// <summary>
        /// True if the center tile lies on an available region, if the structure is a road, or if
        /// the active function is a scavenger camp; any one of the three is enough.
        /// </summary>
        public bool IsStructureInteractable => StructureInstance.CenterTile.IsOnAvailableRegion(false, true) ||
                                               StructureInstance.StructureType == EStructureType.Road ||
                                               ActiveFunction is PCBuildingFunctionScavengerCamp;

        /// <summary>
        /// Static scratch set shared by every building instance; each call to
        /// GetCitizensCurrentlyOccupiedOrGoingHere clears and refills it, so a result must be used
        /// before any instance makes the next call.
        /// </summary>
        [NonSerialized] [JsonIgnore] private static HashSet<PCCitizen> _CitizensCurrentlyOccupiedOrGoingHere = new();

        /// <summary>
        /// Empties the shared static set so no citizens from a previous session stay referenced.
        /// </summary>
        public static void ClearStatics()
        {
            _CitizensCurrentlyOccupiedOrGoingHere?.Clear();
        }

        /// <summary>
        /// Created only for derelict archetypes; GetDescription, GetDescriptionKey and
        /// IsDeconstructable dereference it whenever Building.IsDerelict is true.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "DMC")]
        public PCBuildingDerelictModulesController DerelictModulesController { get; private set; }

        /// <summary>
        /// Non-null means the building is closed: CanHaveWorkers returns false until
        /// RemoveClosureData clears it.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CLD")]
        public PCBuildingClosureData ClosureData { get; private set; }

        /// <summary>
        /// Taken from Initialize's optional argument and only stored here; it stays null when no
        /// limits were passed.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CPL")]
        public float[] ConstructionPercentLimits { get; private set; }

        /// <summary>
        /// True only while InitializeFunctionsAndWorkforce is creating the function instances.
        /// </summary>
        [JsonIgnore] public bool InitializingFunctions { get; private set; }

        #region Public methods

        /// <summary>
        /// Only works when the injected request manager is the concrete PCResourceRequestManager;
        /// true when the closest receiver for the request sits on this building's logistic point,
        /// and false if no receiver exists or the manager is another type.
        /// </summary>
        public bool IsClosestStructureForRequest(PCLogisticRequest request)
        {
            if (ResourceRequestManager is PCResourceRequestManager manager)
            {
                var receiver = manager.GetClosestReceiver(request);
                if (receiver == null)
                {
                    return false;
                }

                return receiver.LogisticPoint == LogisticPoint;
            }

            return false;
        }

        public bool IsWarehouse()
        {
            // Non-null with a warehouse function; encampments and everything else count as not a
            // warehouse.
            return ActiveFunction != null && ActiveFunction is PCBuildingFunctionResourceWarehouse;
        }

        public bool IsWarehouseOrEncampmentBuilding()
        {
            // Adds encampments to the warehouse test; HasAccessToGlobalStorage applies the same
            // two types.
            return ActiveFunction != null && (IsWarehouse() || ActiveFunction is PCBuildingFunctionEncampment);
        }

        #endregion

        #region ClassImplementation

        #region Construction

        /// <summary>
        /// The order matters: StructureInstance must be set before the name (it reads the logistic
        /// point) and before optional initialization, and the telemetry count is sent after
        /// RegisterNewBuildingInstance so the reported total includes this instance.
        /// </summary>
        public void Initialize(PCBuilding building, PCStructureInstance structureInstance,
            float[] constructionPercentLimits = null)
        {
            StructureInstance = structureInstance;
            ConstructionPercentLimits = constructionPercentLimits;
            Building = building;

            // Unity object name made from the archetype name and the logistic point.
            name = $"{Building.name} - {StructureInstance.LogisticPoint}";

            Building.RegisterNewBuildingInstance(this);

            Deconstructable = Building.Asset.Data.Deconstructable;

            // Unity object truth test: construction and deconstruction product sets exist only
            // when the archetype has construction materials.
            if (building.GetConstructionMaterials())
            {
                ConstructionProducts = ResourceSetFactory.Create(this);
                ConstructionProducts.AddFromAnother(building.GetConstructionMaterials());
                DeconstructionProducts = ResourceSetFactory.Create(this);
                // Deconstruction products start as the construction products passed through the
                // dismantle factor, so a factor below 1 yields fewer resources back than were
                // spent.
                DeconstructionProducts.AddFromAnother(ConstructionProducts, Building.GetDismantleFactor());
            }

            // Parented under the structure instance until a finished deconstruction re-parents it
            // to the command.
            SetParent(StructureInstance);

            ClusterInfo = GenericFactory.Create<PCBuildingInstanceClusterInfo>(this);
            ClusterInfo.name = nameof(ClusterInfo);
            ClusterInfo.Initialize(this);

            // Checked on the local parameter, which is the same object just stored in Building.
            if (building.BuildingTraitsManager)
            {
                BuildingInstanceTraitsManager = GenericFactory.Create<PCTraitsManagerBuildingInstance>(this);
                BuildingInstanceTraitsManager.name = nameof(BuildingInstanceTraitsManager);
                BuildingInstanceTraitsManager.Initialize(this);
            }

            // When the structure asks for lazy initialization, everything in
            // OptionalInitialization (functions, usage slots, controllers, deposit) waits for its
            // event, so until then ActiveFunction and the optional helpers are null.
            if (!StructureInstance.RequiredLazyInitialization)
            {
                OptionalInitialization();
            }
            else
            {
                StructureInstance.EventLazyInitizalization += LazyInitialization;
            }

            // Registers this content with the structure as a Building; it runs after optional
            // initialization, or before it in the lazy case.
            InitializeContent(EStructureType.Building, StructureInstance, false);

            RefreshTileData();

            StructureInstance.RefreshGridArea();

            // Sends +1 to telemetry; OnDisposed sends -1 for the same instance.
            CallBuildingOverallCountChangeEventInTelemetry(1);

            // If the active function's building mode is locked, switches to the first unlocked
            // function; in the lazy case ActiveFunction is still null and this returns at once.
            OverrideFunctionWithFirstAvailableIfActiveIsLocked();
        }

        #endregion

        #endregion

        /// <summary>
        /// Called by the time manager at the status-filter sampling frequency once registered in
        /// OptionalInitialization; it only tries to send an idle notification, and only when the
        /// handler exists and is set to notify.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            if (NotificationsHandler && NotificationsHandler.NotifyAboutIdleBuilding)
            {
                NotificationsHandler.TrySendIdleBuildingNotification();
            }
        }

        #region Optional

        /// <summary>
        /// The part of setup that needs functions: it creates the logistic priority, hooks
        /// service-range events, builds functions, then adds helpers chosen from the now-active
        /// function; it runs once, from Initialize or from LazyInitialization.
        /// </summary>
        private void OptionalInitialization()
        {
            _LogisticPriority = GenericFactory.Create<PCLogisticPriority>(this)
                .Initialize(this, StructureInstance.LogisticPoint);

            // Both handlers re-raise ServiceProvidedEvent with the service ID; OnDisposed removes
            // them if the cache still exists.
            StructureInstance.FunctionsInfluencesCache.OnRegisteredServiceEvent += OnRegisterServiceInRange;
            StructureInstance.FunctionsInfluencesCache.OnUnregisteredServiceEvent += OnUnregisterServiceInRange;

            // Must run before the checks below, since CanBeInIdleState, CanBeInOverworkState, the
            // slot switch and NeedPorters all read ActiveFunction.
            InitializeFunctionsAndWorkforce();
            if (CanBeInIdleState() || CanBeInOverworkState())
            {
                NotificationsHandler = GenericFactory.Create<PCBuildingInstanceNotificationsHandler>(this);
                NotificationsHandler.name = "BuildingInstanceNotificationsHandler";
                NotificationsHandler.Initialize(this);
            }

            if (CheckCanShowInNeedsStatusFilter() || (NotificationsHandler && NotificationsHandler.NotifyAboutIdleBuilding))
            {
                // Registered as a time client only if the building appears in the needs filter or
                // sends idle notifications; OnDisposed unregisters it unconditionally.
                TimeManager.RegisterClient(this, Defaults.StatusesFilterSamplingFrequencyTicks);
            }

            // Slot count by function kind: a citizens holder uses its module's total slots, a pier
            // handler gets int.MaxValue, and any other uses the function's slots plus the
            // archetype modifier when the base is positive. Example: base 4 and modifier 2 give 6;
            // base 2 and modifier -3 give -1, so no slot object is created; base 0 stays 0.
            var usageSlots = 0;
            switch (ActiveFunction)
            {
                case IPCBuildingFunctionModuleCitizensHolderProvider citizensHolderProvider:
                    usageSlots = citizensHolderProvider.CitizensHolderModule.TotalSlots;
                    break;
                case IPCBuildingFunctionModulePierHandlerProvider:
                    usageSlots = int.MaxValue;
                    break;
                default:
                    // ActiveFunction is dereferenced here, so this relies on
                    // InitializeFunctionsAndWorkforce having activated a function.
                    var slots = ActiveFunction.Function.UsageSlots;
                    usageSlots = slots > 0 ? slots + Building.GetUsageSlotModifier() : 0;
                    break;
            }

            if (usageSlots > 0)
            {
                CitizensUsageSlots = GenericFactory.Create<PCStructureContentUsageSlots>(this);
                CitizensUsageSlots.Initialize(this, usageSlots);
            }

            // The inactive-cluster state controller is attached to every building except
            // group-deposit producers, movable buildings and citizen shacks.
            if (!Building.Asset.Data.UseGroupForDepositProduction && !Building.IsMovable &&
                !(ActiveFunction is PCBuildingFunctionCitizenShack))
            {
                GenericFactory.Create<PCStructureStateInactiveClusterController>(this)
                    .Initialize(this);
            }

            // Derelict buildings get their module controller and are listed among the derelict
            // buildings in the building manager's state.
            if (Building.IsDerelict)
            {
                DerelictModulesController = GenericFactory.Create<PCBuildingDerelictModulesController>(this);
                DerelictModulesController.Initialize(this);
                BuildingManager.GetState().CreatedStructures.RegisterDerelictBuilding(this);
            }

            // NeedPorters and UseGroupForDepositProduction don't overlap (NeedPorters returns
            // false for group-deposit buildings), so at most one branch sets up the controllers.
            if (NeedPorters())
            {
                WarehouseStateController = GenericFactory.Create<PCWarehouseStateController>(this)
                    .Initialize(this, ERequestConstrain.Porter);

                RequestAccessibilityStateController = GenericFactory.Create<PCRequestAccessibilityStateController>(this)
                    .Initialize(null, this, ERequestConstrain.Porter);
            }
            else if (Building.Asset.Data.UseGroupForDepositProduction)
            {
                WarehouseStateController = GenericFactory.Create<PCWarehouseStateController>(this)
                    .Initialize(this, ERequestConstrain.Scavenger, true);
                // The request-accessibility controller is bound to the first workforce, so it is
                // created only when one exists.
                if (GetWorkforces() != null && GetWorkforces().Count > 0)
                {
                    RequestAccessibilityStateController = GenericFactory.Create<PCRequestAccessibilityStateController>(this)
                        .Initialize(GetWorkforces()[0], this, ERequestConstrain.Scavenger, true);
                }
            }

            // Only constructable buildings follow mode lock changes; OnDisposed unsubscribes under
            // the same condition, so the two must stay in step.
            if (Building.IsConstructable())
            {
                BuildingModesManager.GetState().EventBuildingModeLockChanged += OnBuildingModeLockChanged;
            }

            // Runs last, after functions and controllers exist, and does nothing when the
            // archetype has no resource deposit.
            InitializeDeposit();
        }

        /// <summary>
        /// Adds or removes the FarFromWarehouse structure state; the caller decides whether it
        /// applies.
        /// </summary>
        public void SetFarFromWarehouseStatus(bool set)
        {
            if (set)
            {
                GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.FarFromWarehouse);
            }
            else
            {
                GetStructureInstance().StatesManager.RemoveState(PCStructureStateData.StructureState.FarFromWarehouse);
            }
        }

        /// <summary>
        /// Sets LongPathFromResidence if any working citizen in any workforce has a long path to
        /// work, and removes it otherwise. Example: two workforces where only one worker has
        /// HasLongPathToWork gives the state; once set is true the || skips the remaining checks.
        /// GetWorkforces is iterated directly, so this expects a workforce function.
        /// </summary>
        public void RefreshLongWorkersPathsWarnings()
        {
            var set = false;
            foreach (var workforce in GetWorkforces())
            {
                foreach (var worker in workforce.WorkingCitizens)
                {
                    set = set || worker.HasLongPathToWork;
                }
            }

            if (set)
            {
                GetStructureInstance().StatesManager.AddState(PCStructureStateData.StructureState.LongPathFromResidence);
            }
            else
            {
                GetStructureInstance().StatesManager.RemoveState(
                    PCStructureStateData.StructureState.LongPathFromResidence);
            }
        }

        /// <summary>
        /// Runs on every building mode lock change, whichever mode changed; the check below decides
        /// whether it matters here.
        /// </summary>
        private void OnBuildingModeLockChanged(PCBuildingModeInstance mode)
        {
            OverrideFunctionWithFirstAvailableIfActiveIsLocked();
        }

        /// <summary>
        /// Does nothing without an active function; if the active mode is locked and no other
        /// function is unlocked, the locked function stays active.
        /// </summary>
        private void OverrideFunctionWithFirstAvailableIfActiveIsLocked()
        {
            if (!ActiveFunction)
            {
                return;
            }

            if (ActiveFunction.Function.RelatedBuildingMode.IsLocked(ActiveFunction))
            {
                OverrideFunctionWithFirstAvailable();
            }
        }

        #endregion

        #region Usage Slots

        /// <summary>
        /// Only access-point functions with non-zero base slots are recounted; the slot object is
        /// resized to the new count and the difference can resize the depot. Example: 6 slots
        /// recounted to 8 gives diff +2 passed to ChangeResourcesCapacityBasedOnUSlotsChange.
        /// </summary>
        public void UpdateUsageSlots(bool recountResourceCapacity = false)
        {
            if (CitizensUsageSlots)
            {
                if (ActiveFunction is PCBuildingFunctionAccessPoint { Function.UsageSlots: not 0 } f)
                {
                    var count = RecountUsageSlots();
                    // The difference must be taken before ChangeUsageSlotsCount overwrites
                    // SlotsCount.
                    var diff = count - GetUsageSlots().SlotsCount;
                    GetUsageSlots().ChangeUsageSlotsCount(count);

                    if (recountResourceCapacity)
                    {
                        f.GetResourceDepotModule().ChangeResourcesCapacityBasedOnUSlotsChange(diff);
                    }

                    UsageSlotsChanged?.Invoke(count);
                }
            }
        }

        /// <summary>
        /// Raised by UpdateUsageSlots with the new count, after the slot object has been resized.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EUS")]
        public event Action<int> UsageSlotsChanged;

        /// <summary>
        /// Raised only through InvokeFunctionCapacityChanged.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EFC")]
        public event Action FunctionCapacityChanged;

        /// <summary>
        /// Raised only through InvokeProductionRangeChanged.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EPR")]
        public event Action ProductionRangeChanged;

        public void InvokeFunctionCapacityChanged()
        {
            FunctionCapacityChanged?.Invoke();
        }

        public void InvokeProductionRangeChanged()
        {
            ProductionRangeChanged?.Invoke();
        }

        /// <summary>
        /// A base of 0 always gives 0, whatever the modifiers; otherwise base plus archetype
        /// modifier plus any trait modifier, floored at 0. Example: 4 + 1 + (-7) = -2, returned as
        /// 0.
        /// </summary>
        private int RecountUsageSlots()
        {
            var count = ActiveFunction.Function.UsageSlots;
            if (count == 0)
            {
                return 0;
            }

            count += Building.GetUsageSlotModifier();
            if (BuildingInstanceTraitsManager)
            {
                count += BuildingInstanceTraitsManager.GetIntModifier(EBuildingModifiers.UsageSlots);
            }

            return Mathf.Max(count, 0);
        }

        #endregion

        #region Deposit

        /// <summary>
        /// Returns early when the archetype has no deposit; otherwise creates the deposit instance
        /// and, if that succeeded, marks its area on the terrain grid at the structure's position
        /// and rotation.
        /// </summary>
        private void InitializeDeposit()
        {
            if (!Building.ResourceDeposit)
            {
                return;
            }

            var deposit = Building.ResourceDeposit.CreateResourceDepositInstance(StructureInstance);
            if (deposit)
            {
                PCTerrainGridController.Instance.SetAreaForNewResource(StructureInstance, deposit,
                    StructureInstance.VisualPosition, StructureInstance.RotationIndex, 0, true, Building);
            }
        }

        #endregion

        #region Lazy

        /// <summary>
        /// Unsubscribes first so a second raise of the structure's event can't run optional
        /// initialization twice, then refreshes the cluster because the new helpers and function
        /// can change cluster membership.
        /// </summary>
        private void LazyInitialization(PCStructureInstance structureInstance)
        {
            StructureInstance.EventLazyInitizalization -= LazyInitialization;
            OptionalInitialization();
            ClusterInfo.RefreshCluster();
        }

        #endregion

        #region Functions

        /// <summary>
        /// Each CreateFunctionInstance call ends with ActiveFunction null, so after the loop
        /// nothing is active and the forced activation below is allowed through.
        /// </summary>
        private void InitializeFunctionsAndWorkforce()
        {
            InitializingFunctions = true;
            foreach (var function in Building.Functions)
            {
                CreateFunctionInstance(function);
            }

            InitializingFunctions = false;

            // A pending default override on the archetype wins if it matches a created function,
            // and is cleared after use so later instances fall back to the first function.
            var defaultFunction =
                Functions.Find(f => f.Function == Building.DefaultFunctionOverride);

            if (Building.DefaultFunctionOverride != null && defaultFunction != null)
            {
                ActivateFunction(defaultFunction, true);
                Building.SetDefaultFunctionOverride(null);
            }
            else
            {
                // First() requires the archetype to define at least one function; it throws on an
                // empty list.
                ActivateFunction(Functions.First(), true);
            }
        }

        /// <summary>
        /// Throws away every function instance and keeps only one for the archetype's GetFunction,
        /// activated by force since ClearFunctions left nothing active.
        /// </summary>
        public void OverrideFunctionWithDefault()
        {
            ClearFunctions();
            var function = CreateFunctionInstance(Building.GetFunction());
            ActivateFunction(function, true);
        }

        /// <summary>
        /// Picks the first function, in list order, that isn't the active one and whose mode isn't
        /// locked; if none qualifies nothing changes.
        /// </summary>
        public void OverrideFunctionWithFirstAvailable()
        {
            var function = Functions.FirstOrDefault(f => f != ActiveFunction && !f.Function.RelatedBuildingMode.IsLocked(f));
            if (function)
            {
                ActivateFunction(function);
            }
        }

        /// <summary>
        /// Deactivates the active function before disposing all of them, so the building mode drops
        /// this instance first; ActiveFunction is null afterwards.
        /// </summary>
        private void ClearFunctions()
        {
            DeactivateFunction();
            foreach (var function in Functions)
            {
                function.Dispose();
            }

            Functions.Clear();
        }

        /// <summary>
        /// The new instance is active only while its own Initialize runs: it becomes ActiveFunction
        /// if none was set, then DeactivateFunction deactivates whatever is active and nulls the
        /// field. If another function was already active, this call deactivates that one too.
        /// </summary>
        private PCBuildingFunctionAbstract CreateFunctionInstance(PCBuildingFunction function)
        {
            var functionInstance = function.CreateFunctionInstance(this);
            functionInstance.SetParent(this);
            if (!ActiveFunction)
            {
                ActiveFunction = functionInstance;
            }

            functionInstance.Initialize(this);

            DeactivateFunction();

            Functions.Add(functionInstance);
            return functionInstance;
        }

        /// <summary>
        /// Deactivates the current function, if any, and always leaves ActiveFunction null.
        /// </summary>
        private void DeactivateFunction()
        {
            DeactivateFunction(ActiveFunction);
            ActiveFunction = null;
        }

        /// <summary>
        /// Unregisters this building from the function's mode after deactivating it; a null
        /// function is ignored.
        /// </summary>
        private void DeactivateFunction(PCBuildingFunctionAbstract function)
        {
            if (!function)
            {
                return;
            }

            function.Deactivate();

            function.Function.RelatedBuildingMode.UnregisterFromBuildingInstancesWithActiveMode(this);
        }

        /// <summary>
        /// Clamps out-of-range IDs to the nearest end. Example: with three functions, 5 activates
        /// index 2 and -1 activates index 0.
        /// </summary>
        public void ActivateFunctionByID(int id)
        {
            id = Mathf.Clamp(id, 0, Functions.Count - 1);
            ActivateFunction(Functions[id]);
        }

        /// <summary>
        /// With force set, activation goes ahead only when nothing is active, and lock state is
        /// ignored; without force it is refused when the function's mode is locked. Activating the
        /// function that is already active does nothing.
        /// </summary>
        public void ActivateFunction(PCBuildingFunctionAbstract function, bool forceIfNoActiveFunction = false)
        {
            if (function != null && function.IsActive)
            {
                return;
            }

            if (forceIfNoActiveFunction
                    ? ActiveFunction
                    : function.Function.RelatedBuildingMode.IsLocked(function))
            {
                return;
            }

            var deactivatedFunction = ActiveFunction;
            ActiveFunction = function;

            // Workforces are matched by index, copying the emergency-shift flag and moving the
            // workers across; the new function must have at least as many workforces as the old
            // one, or the index goes out of range.
            if (deactivatedFunction is PCBuildingFunctionWithWorkforces oldWorkforcesFunction)
            {
                if (function is PCBuildingFunctionWithWorkforces newWorkforcesFunction)
                {
                    for (var i = 0; i < oldWorkforcesFunction.Workforces.Count; i++)
                    {
                        newWorkforcesFunction.Workforces[i].IsEmergencyShiftEnabled = oldWorkforcesFunction.Workforces[i].IsEmergencyShiftEnabled;
                        oldWorkforcesFunction.Workforces[i].TransferWorkforce(newWorkforcesFunction.Workforces[i]);
                    }
                }
            }

            // ActiveFunction points back to the old function while it is deactivated, paused and
            // reported, so the telemetry event gets the old function's mode; only then is the new
            // function made active again.
            if (deactivatedFunction)
            {
                ActiveFunction = deactivatedFunction;
                DeactivateFunction(deactivatedFunction);
                deactivatedFunction.Pause(true);
                CallBuildingModeChangedEventInTelemetry(ActiveFunction.Function.RelatedBuildingMode);
                ActiveFunction = function;
            }

            // Registration, activation and the usage-slot recount happen in that order and only
            // after the old function is fully deactivated.
            ActiveFunction.Function.RelatedBuildingMode.RegisterToBuildingInstancesWithActiveMode(this);
            ActiveFunction.Activate();
            this.UpdateUsageSlots();

            EventFunctionActivated?.Invoke();
        }

        #endregion

        /// <summary>
        /// Uses the primary workforce directly, so it is only meaningful for functions with
        /// workforces.
        /// </summary>
        public int GetWorkforceCount()
        {
            return GetPrimaryWorkforce().GetWorkingWorkforceCount();
        }

        public int GetTotalWorkforceCount()
        {
            return GetPrimaryWorkforce().GetTotalWorkforceCount();
        }

        #region Workforce

        /// <summary>
        /// False once disposed, while a deconstruction command is attached, or while closure data
        /// exists.
        /// </summary>
        public bool CanHaveWorkers
        {
            get
            {
                return !WasDisposed() &&
                       !IsDuringDeconstruction() &&
                       this.ClosureData == null;
            }
        }

        /// <summary>
        /// True when at least one primary-workforce citizen is working.
        /// </summary>
        public bool CanFinishProductionCycle()
        {
            return GetWorkforceCount() > 0;
        }

        /// <summary>
        /// Returns the range only if the active function provides exactly this service; inactive
        /// functions are never consulted and null means no match.
        /// </summary>
        public PCBuildingRange GetServiceRange(PCBuildingService service)
        {
            if (ActiveFunction is IPCBuildingFunctionModuleServiceProvider f &&
                f.GetServiceModule().GetService() == service)
            {
                return f.GetServiceModule().GetRange();
            }

            return null;
        }

        /// <summary>
        /// Same match as GetServiceRange but by service ID, returning the active radius or 0.
        /// </summary>
        public int GetServiceActiveRangeValue(string serviceID)
        {
            if (ActiveFunction is IPCBuildingFunctionModuleServiceProvider f &&
                f.GetServiceModule().GetService().GetId() == serviceID)
            {
                return f.GetServiceModule().GetRange().GetActiveRadius();
            }

            return 0;
        }

        /// <summary>
        /// Looks through all functions, not just the active one, matching by function ID; 0 when
        /// none matches.
        /// </summary>
        public int GetRangeByFunction(PCBuildingFunction function)
        {
            return Functions.FirstOrDefault(f => f.Function.ID == function.ID)?.GetRange() ?? 0;
        }

        #endregion

        #region Disposable

        /// <summary>
        /// If Unity destroys the object without a prior Dispose, it logs that and disposes here, so
        /// the cleanup in OnDisposed still runs; StructureInstance is dropped only for internal
        /// destroys.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this) && !WasDisposed())
            {
                GameManager.EventGameLoaded -= OnGameLoaded;

                VMDebug.InstanceDestroyedWithoutDispose(GetType());

                Dispose();
            }

            base.OnDestroy();
            if (InternalDestroy)
            {
                StructureInstance = null;
            }
        }

        /// <summary>
        /// After loading from a save, tile visibility and notifications wait until the game reports
        /// it is loaded; the subscription is made while holding a lock on GameManager.
        /// </summary>
        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// One-shot handler: it unsubscribes itself, then refreshes notifications and re-registers
        /// tile visibility.
        /// </summary>
        private void OnGameLoaded()
        {
            GameManager.EventGameLoaded -= OnGameLoaded;

            if (NotificationsHandler)
            {
                NotificationsHandler.OnGameLoaded();
            }

            RefreshTileData();
        }

        /// <summary>
        /// Only constructable buildings observe tile visibility at the citizen-perception distance;
        /// it is called from Initialize and again after loading.
        /// </summary>
        private void RefreshTileData()
        {
            if (Building.Asset.Data.Constructable)
            {
                PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(Defaults.Data.CitizenPerception,
                    StructureInstance.GridCoords, this);
            }
        }

        /// <summary>
        /// Runs all disposal in OnDisposed, then the base OnDestroy logic.
        /// </summary>
        public override void Dispose()
        {
            OnDisposed();
            base.OnDestroy();
        }

        /// <summary>
        /// Disposal order: guard against a second call, unhook timers, visibility and events,
        /// notify listeners, structure and archetype, report -1 to telemetry, clear functions,
        /// reset the gathering flag (raising its event), dispose the priority and destroy the
        /// object.
        /// </summary>
        public override void OnDisposed()
        {
            if (WasDisposed())
            {
                // A repeated dispose is logged and ignored, so the cleanup below runs only once.
                VMDebug.ErrorInstanceMultipleDispose(GetType());
                return;
            }

            base.OnDisposed();
            TimeManager.UnregisterClient(this);

            if (StructureInstance)
            {
                PCTerrainGridTileVisibilityController.UnregisterVisibilityObserver(Defaults.Data.CitizenPerception,
                    StructureInstance.GridCoords, this);

                if (StructureInstance.FunctionsInfluencesCache)
                {
                    StructureInstance.FunctionsInfluencesCache.OnRegisteredServiceEvent -= OnRegisterServiceInRange;
                    StructureInstance.FunctionsInfluencesCache.OnUnregisteredServiceEvent -= OnUnregisterServiceInRange;
                }
            }

            if (Building.IsConstructable())
            {
                BuildingModesManager.GetState().EventBuildingModeLockChanged -= OnBuildingModeLockChanged;
            }

            if (NotificationsHandler)
            {
                NotificationsHandler.Dispose();
            }

            BuildingDisposedListeners?.Invoke(this);
            StructureInstance.HandleBuildingInstanceDeconstructed(this);
            if (Building)
            {
                Building.OnInstanceDisposed(this);
            }

            CallBuildingOverallCountChangeEventInTelemetry(-1);

            ClearFunctions();

            OnResourceGatheringWorkforceChanged(false);

            _LogisticPriority?.Dispose();

            // DestroyImmediate triggers OnDestroy, where the Dispose call is guarded by
            // WasDisposed.
            DestroyImmediate(this);
        }

        /// <summary>
        /// Listeners receive this instance from OnDisposed, before the archetype is told it was
        /// removed.
        /// </summary>
        public virtual void AddOnDisposedListener(Action<IDisposableInstance> listener)
        {
            BuildingDisposedListeners += listener;
        }

        #endregion

        /// <summary>
        /// Zero when no function is active.
        /// </summary>
        public int GetProductionPoints()
        {
            return ActiveFunction == null ? 0 : ActiveFunction.GetProductionPoints();
        }

        /// <summary>
        /// Zero when no function is active.
        /// </summary>
        public int GetWorkforceSlots()
        {
            return ActiveFunction == null ? 0 : ActiveFunction.GetWorkforceSlots();
        }

        /// <summary>
        /// Encampments and scavenger camps always count as in range; others compare squared tile
        /// distance with the squared warehouse range. Example: range 10 gives 100; an offset of
        /// (6,8) gives 36+64=100 and is in range, (7,8) gives 113 and is not.
        /// </summary>
        public bool IsInRangeOfAnyStorageBuilding()
        {
            if (ActiveFunction is PCBuildingFunctionEncampment or PCBuildingFunctionScavengerCamp)
            {
                return true;
            }

            var inRange = false;
            var range = Defaults.Data.WarehouseRange;
            var rangeSqr = range * range;
            foreach (var storageBuilding in BuildingManager.GetState().CreatedStructures.StorageBuildingInstances)
            {
                if ((LogisticPoint.TilePosIndex - storageBuilding.LogisticPoint.TilePosIndex).sqrMagnitude <= rangeSqr)
                {
                    inRange = true;
                    break;
                }
            }

            return inRange;
        }

        /// <summary>
        /// Same squared-distance test against one given storage building, measured from this
        /// structure's center tile logistic position rather than its logistic point.
        /// </summary>
        public bool IsInRangeOfStorageBuilding(PCBuildingInstance storageBuildingInstance)
        {
            var range = Defaults.Data.WarehouseRange;
            var rangeSqr = range * range;
            var p1 = GetStructureInstance().CenterTile.GetLogisticPosition();
            var p2 = storageBuildingInstance.LogisticPoint.TilePosIndex;
            return (p1 - p2).sqrMagnitude <= rangeSqr;
        }

        /// <summary>
        /// Scavenger camps check their own structure's supply, unless the function is also an
        /// encampment, in which case the global resources are checked; every other function uses
        /// the global resource manager.
        /// </summary>
        public bool CanStartUpgrade()
        {
            var resources = Building.GetValuesByResourcesNeedForUpgrade();
            if (this.ActiveFunction is PCBuildingFunctionScavengerCamp)
            {
                return this.ActiveFunction is PCBuildingFunctionEncampment
                    ? ResourceManager.HaveResources(resources)
                    : this.StructureInstance.StructureResourceManager.SupplyManager.ContainsResources(resources);
            }

            return ResourceManager.HaveResources(resources);
        }

        /// <summary>
        /// Every occupied tile must pass the high-region test, with scavenger camps passing the
        /// ignore flag; if the next level's tile groups differ in count or any entry, the whole
        /// area is re-checked for the next building at the current position, rotation and scale.
        /// </summary>
        public bool CheckUpgradeAreaCohesion(PCBuilding nextBuilding)
        {
            var ignoreHighRegionCheck = ActiveFunction is PCBuildingFunctionScavengerCamp;

            foreach (var tile in GetStructureInstance().OccupiedTiles)
            {
                if (!tile.IsHighRegionAvailable(false, ignoreHighRegionCheck))
                {
                    return false;
                }
            }

            var areTilesGroupsDifferent = (nextBuilding.TilesGroups.Count != TilesGroups.Count);
            if (!areTilesGroupsDifferent)
            {
                for (var i = 0; i < TilesGroups.Count; i++)
                {
                    if (TilesGroups[i] != nextBuilding.TilesGroups[i])
                    {
                        areTilesGroupsDifferent = true;
                        break;
                    }
                }
            }

            if (areTilesGroupsDifferent)
            {
                return PCTerrainGridController.Instance.CheckAreaForObject(out _, nextBuilding,
                    StructureInstance.LogisticPoint.Tile.GroundCenterPosition,
                    StructureInstance.ShouldSwapSlotSizeBecauseOfRotation(),
                    false, StructureInstance.ScaleBonus, StructureInstance.RotationIndex, true);
            }

            return true;
        }

        /// <summary>
        /// True only for a building archetype that is this building's next level, when not disposed
        /// and no construction command is running; any other type or state returns false and logs
        /// when asked to.
        /// </summary>
        public override bool CanUpgradeStructure(IBuildableArchetype buildable, bool logError = false)
        {
            if (!WasDisposed() && buildable != null && !StructureInstance.IsConstructingCommand())
            {
                if (buildable.GetStructureType() != EStructureType.Building)
                {
                    if (logError)
                    {
                        Debug.LogError("CanAdaptOrUpgradeStructure: wrong archetype type!");
                    }
                }
                else
                {
                    var building = buildable as PCBuilding;
                    if (Building.IsNextLevelBuilding(building))
                    {
                        return true;
                    }
                }
            }

            if (logError)
            {
                Debug.LogError("CanUpgradeStructure: Can't now!");
            }

            return false;
        }

        /// <summary>
        /// Combines the disposal and construction-command checks with the archetype's own upgrade
        /// check.
        /// </summary>
        public bool CanUpgrade()
        {
            return !WasDisposed() && !StructureInstance.IsConstructingCommand() && Building.CanUpgrade();
        }

        public void Upgrade(PCBuilding building)
        {
            Building.UpgradeBuilding(building, this);
        }

        /// <summary>
        /// Same as Upgrade, then finishes the returned upgrade at once.
        /// </summary>
        public void UpgradeImmediate(PCBuilding building)
        {
            Building.UpgradeBuilding(building, this).InstantlyFinishBuilding();
        }
        
        public PCBuilding GetUpgradeBuilding()
        {
            return Building.GetUpgradeBuilding();
        }

        public bool IsResourceGatheringWorkforceActivated()
        {
            return ResourceGatheringWorkforceActivated;
        }

        public bool IsCollectionAreaManagingActivated()
        {
            return CollectionAreaManagingActivated;
        }

        /// <summary>
        /// True when the structure's current content is something other than this instance.
        /// </summary>
        public bool IsAwaitingForNewConstructionStart()
        {
            return StructureInstance.GetStructureContent() != this;
        }

        #region IWorkforceProvider

        /// <summary>
        /// Recomputed from the archetype on each read; GetCachedLocalizedName is the cached form.
        /// </summary>
        public string GetWorkforceProviderName => Building.GetLocalizedName();

        #endregion

        /// <summary>
        /// Pausing also interrupts every current slot user and turns resource gathering off;
        /// Unpause restores neither.
        /// </summary>
        public void Pause()
        {
            if (ActiveFunction)
            {
                ActiveFunction.Pause();
            }

            if (CitizensUsageSlots)
            {
                CitizensUsageSlots.InterruptAllUsers();
            }

            OnResourceGatheringWorkforceChanged(false);

            EventPaused?.Invoke();
        }

        public void Unpause()
        {
            if (ActiveFunction)
            {
                ActiveFunction.Unpause();
            }

            EventUnpaused?.Invoke();
        }

        /// <summary>
        /// Re-raised as ServiceProvidedEvent(service ID, true); null services are ignored.
        /// </summary>
        private void OnRegisterServiceInRange(PCBuildingFunctionModuleService service)
        {
            if (service != null)
            {
                ServiceProvidedEvent?.Invoke(service.GetService().GetId(), true);
            }
        }

        /// <summary>
        /// Re-raised as ServiceProvidedEvent(service ID, false); null services are ignored.
        /// </summary>
        public void OnUnregisterServiceInRange(PCBuildingFunctionModuleService service)
        {
            if (service != null)
            {
                ServiceProvidedEvent?.Invoke(service.GetService().GetId(), false);
            }
        }

        /// <summary>
        /// Changes the flag and raises the event only when the value actually changes.
        /// </summary>
        public void OnCollectionAreaManagingChanged(bool active, bool selected, bool inCurrentSelectionArea)
        {
            if (CollectionAreaManagingActivated != active)
            {
                CollectionAreaManagingActivated = active;
                EventNonSerializedCollectionAreaManagingChanged?.Invoke(active, selected, inCurrentSelectionArea);
            }
        }

        /// <summary>
        /// Always raises the event; the second argument tells whether the value changed, e.g. false
        /// then true gives (true, true), and true then true gives (true, false).
        /// </summary>
        public void OnResourceGatheringWorkforceChanged(bool active)
        {
            var isNewActivatedResourceGatheringWorkforce = ResourceGatheringWorkforceActivated != active;
            ResourceGatheringWorkforceActivated = active;
            EventNonSerializedResourceGatheringWorkforceChanged?.Invoke(active, isNewActivatedResourceGatheringWorkforce);
        }

        public void OnAddedToDepositGroup(PCDepositGroup depositGroup)
        {
            EventNonSerializedAddedToDepositGroup?.Invoke(depositGroup);
        }

        public void OnRemovedFromDepositGroup(PCDepositGroup depositGroup)
        {
            EventNonSerializedRemovedFromDepositGroup?.Invoke(depositGroup);
        }

        /// <summary>
        /// Turning the highlight off also turns collection-area managing off, and that event goes
        /// out before the highlight event.
        /// </summary>
        public void OnDepositGroupHighlightChanged(bool active)
        {
            if (!active)
            {
                this.OnCollectionAreaManagingChanged(active, false, false);
            }

            EventNonSerializedHighlightChanged?.Invoke(active);
        }

        #region SERVICE

        /// <summary>
        /// Only the active function is tested; inactive function instances are never returned.
        /// </summary>
        public T GetFunctionInstanceByType<T>() where T : class
        {
            if (ActiveFunction is T t)
            {
                return t;
            }

            return null;
        }

        /// <summary>
        /// True only for an access point whose mode lists exactly one access-point resource and
        /// whose depot supply has a "Medications" entry.
        /// </summary>
        public bool IsHealthCareBuilding()
        {
            if (ActiveFunction is PCBuildingFunctionAccessPoint f &&
                ActiveFunction.Function.RelatedBuildingMode.Asset.Data.AccessPointResources.Count() == 1 &&
                f && f.GetResourceDepotModule().SupplyManager.GetSupplyById("Medications"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dereferences ActiveFunction, so it needs a function to be active.
        /// </summary>
        public bool IsNeededServiceProviderBuilding()
        {
            return ActiveFunction.IsNeededServiceProvided && ActiveFunction.Function.NeedFulfillment.Length != 0;
        }

        /// <summary>
        /// Takes the first fulfillment tuple of the active function whose category is leisure,
        /// using Item1 as the key into the fulfillments table; null when nothing is active or no
        /// leisure entry exists.
        /// </summary>
        public PCCitizenFulfillmentInstance GetBuildingLeisureFulfillment()
        {
            var fulfillments = NeedsDataManager.GetState().ActivitiesFulfillmentsByID;
            var fulfillment = ActiveFunction
                ? ActiveFunction.Function.NeedFulfillment.FirstOrDefault(f =>
                    fulfillments[f.Item1].GetCategory() ==
                    PCDataActivitiesFulfillmentsTuple.ECategory.LeisureCategory)
                : null;

            if (fulfillment == null)
            {
                return null;
            }

            return fulfillments[fulfillment.Item1];
        }

        #endregion

        #region IVisibleObject

        public string GetName()
        {
            return Building.GetName();
        }

        public string GetNameKey()
        {
            return Building.GetNameKey();
        }

        public string GetLocalizedName()
        {
            return Building.GetLocalizedName();
        }

        /// <summary>
        /// Fills the cache on first use; later calls return the stored string even if the localized
        /// name changes.
        /// </summary>
        public string GetCachedLocalizedName()
        {
            if (CachedLocalizedName.IsNullOrEmpty())
            {
                CachedLocalizedName = GetLocalizedName();
            }

            return CachedLocalizedName;
        }

        /// <summary>
        /// Derelict buildings append each module description that isn't empty, separated by a blank
        /// line; locked modules are included here, unlike GetDescriptionKey.
        /// </summary>
        public string GetDescription()
        {
            var desc = Building.GetDescription();
            if (!Building.IsDerelict)
            {
                return desc;
            }

            foreach (var derelictModule in DerelictModulesController.DerelictModules)
            {
                var dDesc = derelictModule.GetDescription();
                if (!dDesc.IsNullOrEmpty())
                {
                    desc += Environment.NewLine + Environment.NewLine + dDesc;
                }
            }

            return desc;
        }

        /// <summary>
        /// Returns the same base description text, then appends translations of the description
        /// keys of derelict modules that are not locked.
        /// </summary>
        public string GetDescriptionKey()
        {
            var desc = Building.GetDescription();
            if (!Building.IsDerelict)
            {
                return desc;
            }

            foreach (var derelictModule in DerelictModulesController.DerelictModules)
            {
                if (derelictModule.IsLocked)
                {
                    continue;
                }

                var dDesc = derelictModule.GetDescriptionKey().GetTranslationFromId();

                if (!dDesc.IsNullOrEmpty())
                {
                    desc += Environment.NewLine + Environment.NewLine + dDesc;
                }
            }

            return desc;
        }

        public bool PrefabUseLegacyWorldScale()
        {
            return Building.PrefabUseLegacyWorldScale();
        }

        public EVisibleObjectType GetVisibleObjectType()
        {
            return EVisibleObjectType.Structure;
        }

        public string GetVisibleAssetName()
        {
            return Building.GetVisibleAssetName();
        }

        public Sprite GetIcon()
        {
            return Building.GetIcon();
        }

        public GameObject GetPrefab()
        {
            return StructureInstance.GetPrefab();
        }

        public Color GetPrimitiveColor()
        {
            return Building.GetPrimitiveColor();
        }

        #endregion

        #region IBuildableInstance

        public int GetWidth()
        {
            return StructureInstance.GetWidth();
        }

        public int GetLength()
        {
            return StructureInstance.GetLength();
        }

        public Vector2Int GetSize()
        {
            return StructureInstance.SlotsSize;
        }

        /// <summary>
        /// Read from the archetype; CheckUpgradeAreaCohesion compares it with the next level's
        /// groups.
        /// </summary>
        public List<PCTilesDefinitionsGroupInstance> TilesGroups => Building.TilesGroups;

        public string GetAssetID()
        {
            return Building.GetAssetID();
        }

        public bool HaveTilesGroups()
        {
            return Building.HaveTilesGroups();
        }

        public bool IsSingleTilesGroups()
        {
            return Building.IsSingleTilesGroups();
        }

        public PCTilesDefinitionsGroupInstance GetFirstTilesGroup()
        {
            return Building.GetFirstTilesGroup();
        }

        #endregion

        #region IPCDeconstructableInstance

        /// <summary>
        /// Always raises the change event, even if the value is unchanged.
        /// </summary>
        public void SetDeconstructable(bool deconstructable)
        {
            Deconstructable = deconstructable;
            EventNonSerializedDeconstructableChanged?.Invoke();
        }

        /// <summary>
        /// By default only the asset flag is checked; the full check also rejects scavenger camps,
        /// piers with active transfers, non-empty group deposits, derelicts not all seen or locked,
        /// no reachable builder, buildings awaiting a new construction, and a warehouse that is the
        /// only one in its cluster.
        /// </summary>
        public bool IsDeconstructable(bool checkOnlyAssetDataCondition = true, bool isDeconstructionVisibilityCheck = false)
        {
            if (!Deconstructable)
            {
                return false;
            }

            if (checkOnlyAssetDataCondition)
            {
                return true;
            }

            if (this.GetFunctionInstanceByType<PCBuildingFunctionScavengerCamp>())
            {
                return false;
            }

            if (ActiveFunction is IPCBuildingFunctionModulePierHandlerProvider handlerProvider &&
                handlerProvider.PierHandlerModule.HasAnyActiveTransfer)
            {
                return false;
            }

            var resDeposit = GetStructureInstance().GetResourceDepositInstance();
            if (resDeposit != null && !resDeposit.IsEmpty() &&
                Building.Asset.Data.UseGroupForDepositProduction)
            {
                return false;
            }

            // Derelicts need every module to have reached Seen; deconstruction locks block only
            // the real check, not the visibility check.
            if (Building.IsDerelict)
            {
                var isReachedByAllSeenState = DerelictModulesController
                    .IsStateReachedByAllModules(PCBuildingDerelictModule.State.Seen);
                
                var hasAnyDeconstructionLock = DerelictModulesController.HasAnyDeconstructionLock();
                
                if (!isReachedByAllSeenState || (!isDeconstructionVisibilityCheck && hasAnyDeconstructionLock))
                {
                    return false;
                }
            }

            // Outside the visibility check, a builder request receiver must be reachable from this
            // logistic point.
            if (!isDeconstructionVisibilityCheck &&
                !ConstructionsRequestsManager.GetClosestReceiverForLogisticPoint(LogisticPoint, true, true,
                    ERequestConstrain.Builder, null, false, false))
            {
                return false;
            }

            // A warehouse can go only if its cluster has at least two built warehouses. Example: a
            // cluster with one warehouse returns false, and one with two returns true for either
            // of them.
            return !IsAwaitingForNewConstructionStart() && (ActiveFunction.Function.Type !=
                                                            PCDataBuildingsModesTuple.EFunctionType.Warehouse ||
                                                            BuildingManager
                                                                .GetBuiltBuildingInstancesWithFunctionType<
                                                                    PCBuildingFunctionResourceWarehouse>()
                                                                .Where(b => b.ClusterInfo.Cluster ==
                                                                            ClusterInfo.Cluster).ToList().Count >= 2);
        }

        public bool IsOnWaterSurface()
        {
            return Building.IsOnWaterSurface();
        }

        /// <summary>
        /// Only the command currently attached is accepted; cancelling it resumes the building
        /// paused by DeconstructBuilding.
        /// </summary>
        public void OnDeconstructionCommandCanceled(PCDeconstructionCommand demountCommand)
        {
            if (BuildingDeconstructionCommand != null && BuildingDeconstructionCommand == demountCommand)
            {
                BuildingDeconstructionCommand = null;
                this.Unpause();
            }
        }

        /// <summary>
        /// Re-parents under the command before asking it to finish, so it no longer sits under the
        /// structure instance.
        /// </summary>
        public void OnDeconstructionCommandFinished(PCDeconstructionCommand deconstructionCommand)
        {
            SetParent(deconstructionCommand);
            deconstructionCommand.TryToFinishDeconstructionCommand();
        }

        /// <summary>
        /// Clears the attached command without unpausing, unlike a cancellation.
        /// </summary>
        public void OnDeconstructionCommandDisposed(PCDeconstructionCommand demountCommand)
        {
            if (BuildingDeconstructionCommand == demountCommand)
            {
                BuildingDeconstructionCommand = null;
            }
        }

        public bool IsDuringDeconstruction()
        {
            return BuildingDeconstructionCommand != null;
        }

        /// <summary>
        /// Disposes this instance, then its structure, then destroys the object right away, with no
        /// deconstruction command or products.
        /// </summary>
        public void DeconstructBuildingImmediately()
        {
            Dispose();

            StructureInstance.Dispose();
            DestroyImmediate(this);
        }

        /// <summary>
        /// Refuses and returns null if already deconstructing; otherwise uses the derelict keys,
        /// pauses the building and attaches a new production-cycle command.
        /// BuildingDeconstructionCommand is set before Initialize and stays set whatever it
        /// returns; the command is returned either way but only gets content and runs on success.
        /// </summary>
        public PCDeconstructionCommand DeconstructBuilding(Action<PCDeconstructionCommand> beforeRunAction = null, bool generateDeconstructionProducts = true, bool autorunDeconstruction = true)
        {
            if (IsDuringDeconstruction())
            {
                Debug.LogError("DeconstructDeconstructBuilding: IsDuringDemounting! - We shouldn't be here!");
                return null;
            }

            if (DerelictModulesController)
            {
                DerelictModulesController.UseDeconstructionKeys();
            }

            this.Pause();

            var command = GenericFactory.Create<PCDeconstructionProductionCycleCommand>(StructureInstance);
            BuildingDeconstructionCommand = command;
            if (command.Initialize(this, generateDeconstructionProducts))
            {
                if (beforeRunAction != null)
                {
                    // The caller's action is attached to the command's after-cycle-created
                    // listeners, so it fires when the command creates its production cycle.
                    command.AfterProductionCycleCreatedEventListeners += beforeRunAction;
                }

                command.InitializeContent(EStructureType.DeconstructionCommand, GetStructureInstance(), false);

                // With autorun off, the caller must call Run on the returned command.
                if (autorunDeconstruction)
                {
                    command.Run();
                }
            }

            return command;
        }

        public PCResourceSet GetDeconstructionProducts()
        {
            return DeconstructionProducts;
        }

        public PCResourceSet GetUpgradeProducts()
        {
            return Building.GetUpgradeProducts();
        }

        #endregion

        public override IBuildableArchetype GetBuildableArchetype()
        {
            return Building;
        }

        #region IWarehouseAffectingBuilding

        /// <summary>
        /// Null when the active function doesn't provide this service.
        /// </summary>
        public List<PCTerrainGridTile> GetServiceActiveRangeTiles(PCBuildingService service)
        {
            return GetServiceRange(service)?.ActiveRangeTiles;
        }

        /// <summary>
        /// Null when the active function doesn't provide this service.
        /// </summary>
        public List<PCTerrainGridTile> GetServiceFullRangeTiles(PCBuildingService service)
        {
            return GetServiceRange(service)?.FullRangeTiles;
        }

        /// <summary>
        /// A default RangeData stands for no matching service range.
        /// </summary>
        public PCBuildingRange.RangeData GetServiceRangeData(PCBuildingService service)
        {
            var range = GetServiceRange(service);
            if (!range)
            {
                return new PCBuildingRange.RangeData();
            }

            return range.GetRangeData();
        }

        /// <summary>
        /// True only when the structure has a deposit and the archetype produces through deposit
        /// groups.
        /// </summary>
        public bool IsUsedOnlyByGroup()
        {
            return StructureInstance.HasResourceDepositInstance() &&
                   Building.Asset.Data.UseGroupForDepositProduction;
        }

        /// <summary>
        /// True when some deposit group has selected this building and has an active resource that
        /// this structure's deposit contains.
        /// </summary>
        public bool IsInSomeActiveDepositGroup()
        {
            return DepositGroupManager.Groups.Any(g => g.SelectedBuildings.Contains(this) &&
                                                       g.Resources.Any(r =>
                                                           r.Active &&
                                                           GetStructureInstance().GetResourceDepositInstance()
                                                               .ResourceDepositsCollection.ContainsResource(r.Resource)));
        }

        #endregion

        #region Cluster

        public bool CanJoinCluster()
        {
            return Building.CanJoinCluster();
        }

        public bool CanCreateCluster()
        {
            return Building.CanCreateCluster();
        }

        /// <summary>
        /// Membership is read from ClusterInfo, created in Initialize.
        /// </summary>
        public bool IsInCluster()
        {
            return ClusterInfo.Cluster != null;
        }

        #endregion

        #region PRODUCTION

        public bool IsProducingResource(string resourceID)
        {
            return IsProducingResource(null, resourceID);
        }

        public bool IsProducingResource(PCResource resource)
        {
            return IsProducingResource(resource, null);
        }

        /// <summary>
        /// A non-empty resource ID takes precedence over the resource object; the check runs
        /// against the active function's potential products, and is false without a production
        /// module.
        /// </summary>
        private bool IsProducingResource(PCResource resource, string resourceID)
        {
            if (ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider f && f.GetResourceProductionModule())
            {
                if (!resourceID.IsNullOrEmpty())
                {
                    return f.GetResourceProductionModule().GetPotentialProducts.ContainsResource(resourceID);
                }

                return f.GetResourceProductionModule().GetPotentialProducts.ContainsResource(resource);
            }

            return false;
        }

        public bool IsDemandingResource(string resourceID)
        {
            return IsDemandingResource(null, resourceID);
        }

        public bool IsDemandingResource(PCResource resource)
        {
            return IsDemandingResource(resource, null);
        }

        /// <summary>
        /// Same precedence as IsProducingResource, but checks the production submodule's materials,
        /// i.e. what the building consumes.
        /// </summary>
        private bool IsDemandingResource(PCResource resource, string resourceID)
        {
            if (ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider f && f.GetResourceProductionModule())
            {
                if (!resourceID.IsNullOrEmpty())
                {
                    return f.GetResourceProductionModule().GetProductionSubmodule().GetMaterials
                        .ContainsResource(resourceID);
                }

                return f.GetResourceProductionModule().GetProductionSubmodule().GetMaterials
                    .ContainsResource(resource);
            }

            return false;
        }

        #endregion

        #region Recalculation

        /// <summary>
        /// Rebuilds the product set from construction products and the current dismantle factor; it
        /// uses only the asset-level deconstructable flag and skips buildings that can't be
        /// deconstructed.
        /// </summary>
        internal void RecountDeconstructionProducts()
        {
            if (!IsDeconstructable())
            {
                return;
            }

            DeconstructionProducts.ClearSet();
            DeconstructionProducts.AddFromAnother(ConstructionProducts, Building.GetDismantleFactor());
        }

        #endregion

        #region CLOSURE

        /// <summary>
        /// Inspector test hook: closes the building for 10000 ticks with an empty localization key
        /// and the Effect source.
        /// </summary>
        private void INSPECTOR_CreateRelatedClosureDataEffectTest()
        {
            this.CreateRelatedClosureData(10000, "", PCBuildingClosureData.ESource.Effect);
        }

        /// <summary>
        /// Replaces any existing closure data without calling Open on it, then raises the creation
        /// event.
        /// </summary>
        public void CreateRelatedClosureData(int timeInTicks, string localizationKey, PCBuildingClosureData.ESource source = PCBuildingClosureData.ESource.Other)
        {
            ClosureData = GenericFactory.Create<PCBuildingClosureData>(this).Initialize(this, timeInTicks, localizationKey, source);
            EventNonSerializedClosureDataCreated?.Invoke();
        }

        /// <summary>
        /// Opens and drops the closure data before raising the removal event; does nothing when
        /// there is none.
        /// </summary>
        public void RemoveClosureData()
        {
            if (this.ClosureData == null)
            {
                return;
            }
            this.ClosureData.Open();
            this.ClosureData = null;

            EventNonSerializedClosureDataRemoved?.Invoke();
        }

        public event Action EventNonSerializedClosureDataRemoved;
        public event Action EventNonSerializedClosureDataCreated;

        #endregion

        #region Citizen Perception

        /// <summary>
        /// Invoked once from OnDisposed with this instance.
        /// </summary>
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "EDL")]
        public event Action<PCBuildingInstance> BuildingDisposedListeners;

        /// <summary>
        /// For each status in the building's filter categories, counts gathered citizens who have
        /// it; zero counts are left out. Example: three citizens with two holding status X gives X:
        /// 2.
        /// </summary>
        public Dictionary<PCCitizenStatusInstance, int> GetCurrentStatusCountPerInstance(IReadOnlyList<PCCitizenTribe> tribesIncluded)
        {
            var dict = new Dictionary<PCCitizenStatusInstance, int>();
            if (CanShowInNeedsStatusFilter)
            {
                var citizens = GetCitizensCurrentlyOccupiedOrGoingHere(tribesIncluded);

                foreach (var category in Building.GetBuildingNeedsStatusCategoriesForFilterView())
                {
                    foreach (var statusInstance in NeedsDataManager.GetStatusInstancesByCategory(category))
                    {
                        var count = citizens.Sum(citizen => citizen.HasStatus(statusInstance) ? 1 : 0);
                        if (count > 0)
                        {
                            dict.Add(statusInstance, count);
                        }
                    }
                }
            }

            return dict;
        }
        
        /// <summary>
        /// Sums status counts into their category. Example: category A with status X on 2 citizens
        /// and Y on 1 gives A: 3; a citizen with both is counted twice.
        /// </summary>
        public Dictionary<PCCitizenStatusCategoryAsset, int> GetCurrentStatusCountPerCategory(IReadOnlyList<PCCitizenTribe> tribesIncluded)
        {
            var dict = new Dictionary<PCCitizenStatusCategoryAsset, int>();
            if (CanShowInNeedsStatusFilter)
            {
                var citizens = GetCitizensCurrentlyOccupiedOrGoingHere(tribesIncluded);

                foreach (var category in Building.GetBuildingNeedsStatusCategoriesForFilterView())
                {
                    foreach (var statusInstance in NeedsDataManager.GetStatusInstancesByCategory(category))
                    {
                        var count = citizens.Sum(citizen => citizen.HasStatus(statusInstance) ? 1 : 0);
                        if (count > 0)
                        {
                            if (!dict.ContainsKey(category))
                            {
                                dict.Add(category, count);
                            }
                            else
                            {
                                dict[category] += count;
                            }
                        }
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Uses the single-category path of GetCurrentStatusDataCountsByCategory and returns 0 when
        /// the category has no entry.
        /// </summary>
        public int GetCurrentStatusCountByCategory(IReadOnlyList<PCCitizenTribe> tribesIncluded, PCCitizenStatusCategoryAsset category)
        {
            var dict = GetCurrentStatusDataCountsByCategory(tribesIncluded, category);
            if (dict.TryGetValue(category, out var count))
            {
                return count;
            }

            return 0;
        }

        /// <summary>
        /// Returned by GetCurrentStatusDataCountsByCategory and cleared at the start of every call,
        /// so callers must copy it before calling again.
        /// </summary>
        [JsonIgnore]
        private Dictionary<PCCitizenStatusCategoryAsset, int> CurrentStatusDataCountsByCategoryCache = new();

        /// <summary>
        /// Mortality comes from the structure's recorded deaths for the chosen tribes; the other
        /// categories sum status counts taken from each citizen's filtered active statuses. Passing
        /// onlyForCategory limits the work to that category, and for mortality only deaths are
        /// counted.
        /// </summary>
        public IReadOnlyDictionary<PCCitizenStatusCategoryAsset, int> GetCurrentStatusDataCountsByCategory(
            IReadOnlyList<PCCitizenTribe> tribesIncluded, PCCitizenStatusCategoryAsset onlyForCategory = null)
        {
            var dict = CurrentStatusDataCountsByCategoryCache;
            dict.Clear();

            if (CanShowInNeedsStatusFilter)
            {
                var structure = this.GetStructureInstance();
                var isOnlyCategory = onlyForCategory != null;
                var isOnlyForDeath = false;

                #region DEATH

                if (isOnlyCategory)
                {
                    isOnlyForDeath = onlyForCategory == CitizenManager.NeedDataManager.StatusCategoriesAssetSet.MortalityCategory;
                }

                if (!isOnlyCategory || isOnlyForDeath)
                {
                    var deaths = structure.StatesManager.GetDeathCasesInTribesForNotification(tribesIncluded);
                    if (deaths > 0)
                    {
                        dict.Add(CitizenManager.NeedDataManager.StatusCategoriesAssetSet.MortalityCategory, deaths);
                    }
                }

                #endregion

                #region OTHER

                if (!isOnlyForDeath)
                {
                    IReadOnlyList<PCCitizenStatusCategoryAsset> statusCategories = null;

                    if (isOnlyCategory)
                    {
                        // Reused one-element list so the single-category case goes through the
                        // same loop as the full list.
                        OnlyCategoryListCache.Clear();
                        OnlyCategoryListCache.Add(onlyForCategory);
                        statusCategories = OnlyCategoryListCache;
                    }
                    else
                    {
                        statusCategories = Building.GetBuildingNeedsStatusCategoriesForFilterView(
                            CitizenManager.NeedDataManager.StatusCategoriesAssetSet.MortalityCategory);
                    }

                    var statusCategoriesCount = statusCategories.Count;
                    if (statusCategoriesCount > 0)
                    {
                        // Each status's count is the number of gathered citizens with it active; a
                        // citizen is counted once per status held.
                        CitizenStatusInstanceToCount.Clear();
                        foreach (var citizen in GetCitizensCurrentlyOccupiedOrGoingHere(tribesIncluded))
                        {
                            foreach (var status in citizen.StatusManager.ActiveStatusesFilteredByTiersAvailability)
                            {
                                if (CitizenStatusInstanceToCount.TryGetValue(status, out var value))
                                {
                                    value.Value++;
                                }
                                else
                                {
                                    CitizenStatusInstanceToCount.Add(status, new SampleIntValue(1));
                                }
                            }
                        }

                        // Category total sums its statuses' counts. Example: c1 with X and Y and
                        // c2 with X give X: 2 and Y: 1, so a category holding X and Y gets 3.
                        for (var i = 0; i < statusCategoriesCount; i++)
                        {
                            var category = statusCategories[i];
                            var outputValue = 0;

                            var statusInstances = NeedsDataManager.GetStatusInstancesByCategory(category);
                            for (int j = statusInstances.Count, k = 0; k < j; k++)
                            {
                                var statusInstance = statusInstances[k];
                                if (CitizenStatusInstanceToCount.TryGetValue(statusInstance, out var count))
                                {
                                    if (count.Value > 0)
                                    {
                                        outputValue += count.Value;
                                    }
                                }
                            }

                            if (outputValue > 0)
                            {
                                dict.Add(category, outputValue);
                            }

                            // The list holds only the requested category, so the loop stops after
                            // the first pass.
                            if (isOnlyCategory)
                            {
                                break;
                            }
                        }
                    }
                }

                #endregion
            }

            return dict;
        }

        [JsonIgnore]
        private List<PCCitizenStatusCategoryAsset> OnlyCategoryListCache = new();

        /// <summary>
        /// Merges each included tribe's cached citizens for this structure; the HashSet drops
        /// citizens listed by more than one tribe, and the shared static set is what gets returned.
        /// </summary>
        private IReadOnlyCollection<PCCitizen> GetCitizensCurrentlyOccupiedOrGoingHere(IReadOnlyList<PCCitizenTribe> tribesIncluded)
        {
            _CitizensCurrentlyOccupiedOrGoingHere.Clear();
            var structureInstance = this.GetStructureInstance();
            foreach (var tribe in tribesIncluded)
            {
                if (tribe.GetStructureInstanceToCitizensCache().TryGetValue(structureInstance,
                        out var citizensCurrentlyOccupiedOrGoingHere))
                {
                    for (int citizenCount = citizensCurrentlyOccupiedOrGoingHere.Count, i = 0; i < citizenCount; i++)
                    {
                        var citizen = citizensCurrentlyOccupiedOrGoingHere[i];
                        _CitizensCurrentlyOccupiedOrGoingHere.Add(citizen);
                    }
                }
            }

            return _CitizensCurrentlyOccupiedOrGoingHere;
        }

        /// <summary>
        /// Memoized: after the first evaluation, or once true, the stored answer is returned. It
        /// depends either on shack/shelter status, when the needs data manager limits filters to
        /// those, or on the archetype's filter type not being None.
        /// </summary>
        public override bool CheckCanShowInNeedsStatusFilter()
        {
            if (WasCheckCanShowInNeedsStatusFilter)
            {
                return CanShowInNeedsStatusFilter;
            }

            if (CanShowInNeedsStatusFilter)
            {
                return true;
            }

            if (NeedsDataManager.FiltersOnlyForShackOrShelters)
            {
                CanShowInNeedsStatusFilter = Building.IsShackOrShelter();
            }
            else
            {
                CanShowInNeedsStatusFilter = Building.NeedsFilterType !=
                                             PCDataCitizenStatusesCategoriesTuple.EFilterType.None;
            }

            WasCheckCanShowInNeedsStatusFilter = true;
            return CanShowInNeedsStatusFilter;
        }

        /// <summary>
        /// If warehouse-affected, a missing receiver (scavenge manager for scavenging, resource
        /// manager otherwise) means false. Otherwise, for a multi-workforce function, true when
        /// some workforce allows manual assignment but none of those has workers; for a single
        /// workforce, true when it allows manual assignment and has none.
        /// </summary>
        public bool HasNoWorkforceStatus()
        {
            // Has access to resources...
            if (IsAffectedByWarehouse())
            {
                PCLogisticRequestReceiver receiver = null;
                if (ActiveFunction is PCBuildingFunctionScavenge)
                {
                    receiver = ScavengeRequestsManager.GetClosestReceiverForLogisticPoint(LogisticPoint,
                        true, true, ERequestConstrain.None, null, false, true);
                }
                else
                {
                    receiver = (ResourceRequestManager as PCResourceRequestManager).GetClosestReceiverForLogisticPoint(
                        LogisticPoint, true, true, ERequestConstrain.None, null, false, true);
                }

                if (receiver == null)
                {
                    return false;
                }
            }

            if (ActiveFunction is not PCBuildingFunctionScavenge)
            {
                if (ActiveFunction is PCBuildingFunctionWithWorkforces f)
                {
                    if (!f.Workforces.Any(w => w.CanAssignWorkforceManually() && w.GetTotalWorkforceCount() > 0))
                    {
                        return f.Workforces.Any(w => w.CanAssignWorkforceManually());
                    }
                }
                else if (ActiveFunction is PCBuildingFunctionWithSingleWorkforce singleWorkforceFunction &&
                         singleWorkforceFunction.Workforce.CanAssignWorkforceManually() && singleWorkforceFunction.Workforce.GetTotalWorkforceCount() <= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scavenging depends on active deposit-group membership; citizen holders, default
        /// functions and warehouses are never affected, and every other function is.
        /// </summary>
        public bool IsAffectedByWarehouse()
        {
            if (ActiveFunction is PCBuildingFunctionScavenge)
            {
                return IsInSomeActiveDepositGroup();
            }

            if (ActiveFunction is IPCBuildingFunctionModuleCitizensHolderProvider or PCBuildingFunctionDefault
                                  or PCBuildingFunctionResourceWarehouse)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Porters are needed only for warehouse-affected, non-group-deposit buildings that either
        /// have no deposit or have workforce slots, and whose function produces resources, provides
        /// a service or holds a resource depot.
        /// </summary>
        public bool NeedPorters()
        {
            if (!Building.Asset.Data.UseGroupForDepositProduction && IsAffectedByWarehouse())
            {
                if (!Building.ResourceDeposit ||
                    (GetWorkforces().Count > 0 && GetWorkforces()[0].GetWorkforceSlots() > 0))
                {
                    return ActiveFunction is IPCBuildingFunctionModuleResourceProductionProvider or
                        IPCBuildingFunctionModuleServiceProvider or IPCBuildingFunctionModuleResourceDepotProvider;
                }
            }

            return false;
        }

        /// <summary>
        /// For resource production on a deposit, warnings show only when the primary workforce
        /// allows manual assignment and has workers; without a primary workforce they always show.
        /// </summary>
        public bool CanShowWarehouseWarnings()
        {
            if (!IsAffectedByWarehouse())
            {
                return false;
            }

            return !(ActiveFunction is PCBuildingFunctionResourceProduction) || StructureInstance
                       .GetResourceDepositInstance() == null ||
                   GetPrimaryWorkforce() == null || (GetPrimaryWorkforce().CanAssignWorkforceManually() &&
                                                     GetPrimaryWorkforce().GetTotalWorkforceCount() > 0);
        }

        /// <summary>
        /// Needs a constructable archetype plus either workforces or an access-point function;
        /// ActiveFunction is dereferenced in the second part.
        /// </summary>
        public bool CanBeInIdleState()
        {
            return Building.IsConstructable() &&
                   (GetWorkforces() != null ||
                    ActiveFunction.Function.Type == PCDataBuildingsModesTuple.EFunctionType.AccessPoint);
        }

        /// <summary>
        /// Only warehouses and scavenger camps can be overworked.
        /// </summary>
        public bool CanBeInOverworkState()
        {
            var functionType = ActiveFunction.Function.Type;
            return functionType == PCDataBuildingsModesTuple.EFunctionType.Warehouse ||
                   functionType == PCDataBuildingsModesTuple.EFunctionType.ScavengerCamp;
        }

        #endregion

        public PCStructureInstance ProvideStructureInstance => GetStructureInstance();
        public PCBuildingInstance ProvideBuildingInstance => this;
        public PCBuilding ProvideBuilding => Building;
        /// <summary>
        /// Never assigned here, so it returns null.
        /// </summary>
        public PCLogisticRoad ProvideRoad { get; }
        public PCLogisticRoadInstance ProvideRoadInstance => null;
        public IConstructionProductionCycleProvider ProvideConstructionCycleProvider => ProvideStructureInstance.ProvideConstructionCycleProvider;
        public PCMovingBuildingInstance ProvideMovingBuildingInstance => null;
        /// <summary>
        /// Same two function types as IsWarehouseOrEncampmentBuilding.
        /// </summary>
        public bool HasAccessToGlobalStorage => ActiveFunction is PCBuildingFunctionResourceWarehouse or PCBuildingFunctionEncampment;

        /// <summary>
        /// Every function instance is told, not just the active one.
        /// </summary>
        public void PrepareLogisticRequestRecieversToCancelRequests()
        {
            foreach (var function in Functions)
            {
                function.PrepareLogisticRequestRecieversToCancelRequests();
            }
        }

        /// <summary>
        /// Skipped when telemetry isn't initialized or the archetype can't join clusters; total is
        /// the archetype's instance count at the time of the call, so it includes this instance on
        /// creation and excludes it on disposal.
        /// </summary>
        public void CallBuildingOverallCountChangeEventInTelemetry(int changeValue)
        {
            if (!TelemetryManager.HostIsInitialized || !CanJoinCluster())
            {
                return;
            }

            var eventData = new
            {
                gameTime = TelemetryManager.Telemetry_Daytime,
                buildingId = GetAssetID(),
                change = changeValue,
                total = Building.BuildingInstances.Count,
                tick = TimeManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("building_overallcount_changed", eventData);
        }

        /// <summary>
        /// Gated by CanCreateCluster, unlike the count event, which checks CanJoinCluster; the mode
        /// is the one passed in, which ActivateFunction gives as the old function's mode.
        /// </summary>
        public void CallBuildingModeChangedEventInTelemetry(PCBuildingModeInstance modeInstance)
        {
            if (!TelemetryManager.HostIsInitialized || !CanCreateCluster())
            {
                return;
            }

            var eventData = new
            {
                gameTime = TelemetryManager.Telemetry_Daytime,
                buildingId = Building.GetId(),
                mode = modeInstance.GetId()
            };

            TelemetryManager.TrySetEvent("building_mode_changed", eventData);
        }
    }
}
