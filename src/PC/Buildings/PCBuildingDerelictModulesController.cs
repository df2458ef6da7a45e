/*
 * Manages the derelict modules of one building and the two actions the player can take on them,
 * scavenging and approaching for an event. Initialize builds the modules from the building asset
 * and from module sets picked with a seeded random roll. CreateModule, RemoveModule and
 * CanBeScavenged keep the structure's resource deposit and LockedResources in step with the
 * modules. RequestScavenge creates a PCDepositGroup whose disposal runs CompleteCurrentScavenging.
 * ApproachForEvent registers this object with the event request manager; StartEvent then picks and
 * forces a game event, and CompleteEvent may transfer found citizens and then request a scavenge
 * straight away. Scavenging raises the logistic manager's action counter at the request and lowers
 * it at completion, and the approach path does the same through UnsetEvent, so these calls must
 * stay paired.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using PC.LevelGenerator;
using PC.Logistics;
using PC.Quests;
using PC.TechTree;
using PC.TerrainGrid;
using PC.Tokens;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;
using Random = UnityEngine.Random;

namespace PC.Buildings
{
    /// <summary>
    /// Serialized scriptable object created per building through GenericFactory. As an
    /// IPCLogisticRequestEventProvider it is registered with, and unregistered from,
    /// EventRequestsManager while an approach is pending.
    /// </summary>
    public class PCBuildingDerelictModulesController : VMSerializableScriptableObject, IPCLogisticRequestEventProvider
    {
        /// <summary>
        /// Services filled in by Zenject. They carry no SerializeField, so they must be injected
        /// before Initialize or any other method runs.
        /// </summary>
        [Inject] private PCResourceSet.Factory ResourceSetFactory;
        [Inject] private PCClusterManager ClusterManager;
        [Inject] private PCQuestManager QuestManager;
        [Inject] private PCGameEventsManager GameEventsManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCScavengeRequestsManager ScavengeRequestsManager;
        [Inject] private PCEventRequestsManager EventRequestsManager;
        [Inject] private PCBuildingDerelictModulesDataManager DerelictModulesDataManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCTechTreeManager TechTreeManager;
        [Inject] private ITimeManager TimeManager;
        [Inject] private PCTelemetryManager TelemetryManager;

        [Inject] private PCLevelGeneratorManager LevelGeneratorManager;
        /// <summary>
        /// Void events fetched by injection ID. RequestScavenge raises the first; StartEvent raises
        /// the second only when a module that was already approached gets its event started.
        /// </summary>
        [Inject(Id = "CoreEventScavengingStarted")]
        private VMEventVoid CoreEventScavengingStarted;
        [Inject(Id = "CoreEventSmallNewGameEventOrQuestStarted")]
        private VMEventVoid CoreEventSmallNewGameEventOrQuestStarted;
        [Inject] private PCLogisticManager LogisticManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCTerrainGridManager TerrainGridManager;

        /// <summary>
        /// Modules in creation order: the asset's own modules first, then for each module set its
        /// main modules followed by its random picks.
        /// </summary>
        [SerializeField] private List<PCBuildingDerelictModule> _DerelictModules;
        public IReadOnlyList<PCBuildingDerelictModule> DerelictModules => _DerelictModules;

        /// <summary>
        /// Resources the player turned off for gathering. RequestScavenge hands them to the new
        /// deposit group, and the list is emptied at the end of CompleteCurrentScavenging.
        /// </summary>
        [SerializeField] private List<PCResource> IgnoredResources = new List<PCResource>();
        [field: SerializeField] public PCBuildingInstance RelatedBuildingInstance { get; private set; }
        /// <summary>
        /// Resources held by modules that cannot be scavenged yet. CanBeScavenged rebuilds it from
        /// scratch, and AddResources and RemoveResources change it step by step. It is subtracted
        /// from the deposit wherever the code needs to know what can actually be taken.
        /// </summary>
        [field: SerializeField] public PCResourceSet LockedResources { get; private set; }

        /// <summary>
        /// Plain C# events, kept only in memory. Modules and other listeners use them to learn
        /// about state, scavenge and key-lock changes.
        /// </summary>
        public event Action<PCBuildingDerelictModulesController> EventNonSerializedAnyModuleChangedState;
        public event Action EventNonSerializedScavengeRequested;
        public event Action EventNonSerializedScavengeCompleted;
        public event Action EventNonSerializedScavengeProgressUpdated;
        public event Action EventNonSerializedApproachAvailabilityChanged;
        public event Action EventNonSerializedKeyLockChanged;

        [field: SerializeField] public PCLogisticRequestProvider RequestProvider { get; private set; }
        /// <summary>
        /// Set by RequestScavenge to the unlocked stack count times the default scavenge duration.
        /// </summary>
        [field: SerializeField] public int ScavengeTotalTime { get; private set; }
        [field: SerializeField] public float CurrentScavengeTime { get; private set; }
        /// <summary>
        /// Returns a fraction rather than a value out of 100, for example 30 / 120 = 0.25. When
        /// ScavengeTotalTime is 0 the float division gives NaN or infinity instead of throwing.
        /// </summary>
        public float ScavengeProgressPercent => CurrentScavengeTime / ScavengeTotalTime;
        /// <summary>
        /// True from ApproachForEvent until UnsetEvent. CanApproachBeCanceled reads it.
        /// </summary>
        [field: SerializeField] public bool ApproachingEvent { get; private set; }

        public PCLogisticPriority LogisticPriority => RelatedBuildingInstance.LogisticPriority;

        /// <summary>
        /// Non-null only while a scavenge is running. Several methods use it as the "is scavenging"
        /// flag, and CompleteCurrentScavenging clears it before any other step.
        /// </summary>
        public PCDepositGroup ScavengingGroup;

        /// <summary>
        /// Modules are created here with registerResourcesInDeposit set to false, so neither the
        /// deposit nor LockedResources is touched. The deconstruction-lock count is summed over
        /// every module created.
        /// </summary>
        public PCBuildingDerelictModulesController Initialize(PCBuildingInstance relatedBuildingInstance)
        {
            RelatedBuildingInstance = relatedBuildingInstance;
            LockedResources = ResourceSetFactory.Create(this);
            _DerelictModules = new List<PCBuildingDerelictModule>();

            int deconstructionLocksCount = 0;
            foreach (var moduleID in RelatedBuildingInstance.Building.Asset.Data.Modules)
                CreateModule(moduleID, ref deconstructionLocksCount, false);
            // Unity's shared Random state is reseeded with the level base seed plus the tile x and
            // y. The same derelict on the same tile therefore rolls the same random modules, for
            // example seed 1000 at tile (12, 7) gives 1019. Later Random calls anywhere else
            // continue from this seed.
            var contextiveRandom = LevelGeneratorManager.CurrentBaseSeed + RelatedBuildingInstance.LogisticPoint.TilePosIndex.x + RelatedBuildingInstance.LogisticPoint.TilePosIndex.y;
            Random.InitState(contextiveRandom);
            foreach (var moduleSetID in RelatedBuildingInstance.Building.Asset.Data.ModuleSets)
            {
                // A set ID that is not in the data manager's dictionary is logged and skipped, and
                // the remaining sets are still processed.
                if (!DerelictModulesDataManager.GetState().DerelictModuleSetByID.TryGetValue(moduleSetID,
                        out var moduleSet))
                {
                    Debug.LogError("There is no module set with ID: " + moduleSetID);
                    continue;
                }

                foreach (var moduleID in moduleSet.Data.MainModule)
                    CreateModule(moduleID, ref deconstructionLocksCount, false);

                // The int overload of Random.Range excludes its maximum, hence the +1. For
                // example, Min 1 and Max 3 roll 1, 2 or 3 modules.
                int amountOfModules = Random.Range(moduleSet.Data.MinRandomModules, moduleSet.Data.MaxRandomModules + 1); 
                // A copy of the set's random modules; each pick is removed from it so no module is
                // chosen twice.
                var availableRandomModules = moduleSet.Data.RandomModules.ToList();
                for (int i = 0; i < amountOfModules; i++)
                {
                    // When fewer random modules are defined than the rolled count, the error is
                    // logged and the set keeps the modules picked so far.
                    if (availableRandomModules.Count == 0)
                    {
                        Debug.LogError("Not enough random modules defined in modules set with ID: " + moduleSet.Data.ID);
                        break;
                    }

                    int randomIndex = Random.Range(0, availableRandomModules.Count);
                    CreateModule(availableRandomModules[randomIndex], ref deconstructionLocksCount, false);
                    availableRandomModules.RemoveAt(randomIndex);
                }
            }

            // More than one deconstruction lock across all modules is only logged; initialization
            // continues.
            if (deconstructionLocksCount > 1)
                Debug.LogError("There are " + deconstructionLocksCount + " deconstruction locks on derelict [" +
                               RelatedBuildingInstance.Building.Asset.Data.ID +
                               "]");
            // Keeps the running deposit group's priority in sync with the building. OnDestroy
            // removes this handler again.
            RelatedBuildingInstance.LogisticPriority.EventPriorityChanged += OnRelatedBuildingPriorityChanged;

            // The event request provider is created only when some module already has an undone
            // repeatable event.
            if (TryGetRepeatableEventModule(out _))
                InitRequestProvider();

            return this;
        }

        /// <summary>
        /// Creates the provider on the structure's logistic point with the Event constraint,
        /// replacing any provider that was stored before.
        /// </summary>
        public void InitRequestProvider()
        {
            RequestProvider = GenericFactory.Create<PCLogisticRequestProvider>(this);
            RequestProvider.Initialize(RelatedBuildingInstance.GetStructureInstance().LogisticPoint,
                ERequestConstrain.Event, true);
        }

        /// <summary>
        /// When registerResourcesInDeposit is true, the module's resources, with templates
        /// replaced, go into the deposit, and also into LockedResources when the module is locked.
        /// lockCount is passed by ref so the caller can total locks over many calls.
        /// </summary>
        public void CreateModule(string moduleID, ref int lockCount, bool registerResourcesInDeposit = true)
        {
            PCBuildingDerelictModule module = GenericFactory.Create<PCBuildingDerelictModule>(this);
            module.Initialize(moduleID, RelatedBuildingInstance.GetStructureInstance());
            _DerelictModules.Add(module);
            if (registerResourcesInDeposit)
                AddResources(module.DataInstance.Resources, module.IsLocked);

            lockCount += module.GetDeconstructionLocksCount;
        }

        /// <summary>
        /// Does nothing for a module that a running scavenge request is using or that is already
        /// scavenged. Otherwise it reverses CreateModule: the resources leave the deposit, and
        /// leave LockedResources only when the module is locked.
        /// </summary>
        public void RemoveModule(PCBuildingDerelictModule derelictModule)
        {
            if (derelictModule.IsUsedByRequest || derelictModule.CurrentState == PCBuildingDerelictModule.State.Scavenged) return;
            RemoveResources(derelictModule.DataInstance.Resources, derelictModule.IsLocked);
            _DerelictModules.Remove(derelictModule);
        }

        /// <summary>
        /// Listeners of the general change event are always told. The approach-availability event
        /// fires only when an approach is possible with reachability ignored.
        /// </summary>
        public void NotifyModuleChangedState(PCBuildingDerelictModule derelictModule)
        {
            EventNonSerializedAnyModuleChangedState?.Invoke(this);
            if (CanApproachForEvent(true))
                EventNonSerializedApproachAvailabilityChanged?.Invoke();
        }

        public void NotifyKeyLockChangedInModule()
        {
            EventNonSerializedKeyLockChanged?.Invoke();
        }

        /// <summary>
        /// True when a module not yet approached has a CitizensToFound value above zero. The enum
        /// is compared against zero here.
        /// </summary>
        public bool PeopleWillBeFound()
        {
            foreach (var module in DerelictModules)
                if (module.DataInstance.CitizensToFound > 0 && !module.WasApproached)
                    return true;
            return false;
        }

        /// <summary>
        /// The checks short-circuit from left to right, so the logistic receiver search runs only
        /// after both tile checks pass. additionalReceiverCheck is used only by that search.
        /// </summary>
        public bool IsReachable(
            Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null)
        {
            return CheckUnderWaterReachability()
                && CheckHighRegionReachability()
                && CheckLogisticReachability(additionalReceiverCheck);
        }

        /// <summary>
        /// Reachable when the scavenge request manager finds a closest receiver with the Scavenger
        /// constraint for this structure's logistic point.
        /// </summary>
        public bool CheckLogisticReachability(Func<PCLogisticRequestReceiver, bool> additionalReceiverCheck = null)
        {
            return ScavengeRequestsManager.GetClosestReceiverForLogisticPoint(
                       RelatedBuildingInstance.GetStructureInstance().LogisticPoint, 
                       false, true, ERequestConstrain.Scavenger, additionalReceiverCheck, false, true) != null;
        }

        public bool CheckHighRegionReachability()
        {
            return RelatedBuildingInstance.LogisticPoint.Tile.IsHighRegionAvailable(true);
        }

        /// <summary>
        /// Surface buildings and tiles that are not deep water always pass. A deep-water derelict
        /// needs DivingEquipment unlocked in the tech tree.
        /// </summary>
        public bool CheckUnderWaterReachability()
        {
            if (RelatedBuildingInstance.Building.Asset.Data.OnSurface)
                return true;

            if (!RelatedBuildingInstance.LogisticPoint.Tile.IsDeepWater())
                return true;

            return !TechTreeManager.GetState().DivingEquipment.IsLocked();
        }

        /// <summary>
        /// Same pattern as the deep-water check, but it uses the swimming perk. IsReachable does
        /// not call it.
        /// </summary>
        public bool CheckShallowWaterReachability()
        {
            if (RelatedBuildingInstance.Building.Asset.Data.OnSurface)
                return true;

            if (!RelatedBuildingInstance.LogisticPoint.Tile.IsShallowWater())
                return true;
            
            return !TechTreeManager.GetState().ScavengerSwimmingPerk.IsLocked();
        }

        /// <summary>
        /// Locked modules' pending repeatable events do not block scavenging; only unlocked ones
        /// do, along with any module already held by a request.
        /// </summary>
        public bool IsScavengeBlockedByEventOrRequest()
        {
            foreach (var module in DerelictModules)
            {
                if (module.IsUsedByRequest)
                    return true;

                if (!module.IsLocked && module.HasUndoneRepeatableEvent)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Not a pure query: each call clears LockedResources, refreshes every module's locked
        /// status and rebuilds the set. RequestScavenge and CompleteEvent rely on that refresh
        /// happening right before they use the set.
        /// </summary>
        public bool CanBeScavenged(bool ignoreReachability = false, bool ignoreLogisticLimits = false)
        {
            // Because && binds tighter than ||, closed terrain returns false even when
            // ignoreLogisticLimits is true.
            if (!ignoreLogisticLimits && !LogisticManager.GetState().CanStartNewLogisticAction
                || RelatedBuildingInstance.GetStructureInstance().CenterTile.IsInClosedTerrain())
                return false;

            if (!(RelatedBuildingInstance.ActiveFunction is PCBuildingFunctionScavenge))
                return false;

            if (!RelatedBuildingInstance.Building.Asset.Data.UseGroupForDepositProduction)
                return false;

            if (!ignoreReachability && !IsReachable()) 
                return false;

            // Walls that are not gates can be scavenged only after terrain 0 is unlocked.
            if (RelatedBuildingInstance.Building.Asset.Data.IsWall)
                if (!RelatedBuildingInstance.Building.Asset.Data.IsGate)
                    if (!TerrainGridManager.GetState().IsTerrainUnlocked(0))
                        return false;

            var RDI = RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance();
            if (RDI == null || RDI.IsEmpty())
                return false;

            bool haveRemainResourcesToGather = false;
            // This is checked before LockedResources is rebuilt, so a blocked call returns with
            // the previous contents still in place.
            if (IsScavengeBlockedByEventOrRequest()) return false;

            LockedResources.ClearSet();
            // A module that is neither scavengeable nor already scavenged adds its resources to
            // the locked set. Scavenged modules add nothing.
            foreach (var module in DerelictModules)
            {
                module.RefreshLockedStatus();
                if (module.CanBeScavenged)
                    haveRemainResourcesToGather = true;
                else if (module.CurrentState != PCBuildingDerelictModule.State.Scavenged)
                    LockedResources.AddFromAnother(module.DataInstance.Resources);
            }

            // When nothing is left to gather and every module is scavenged, the result depends on
            // whether the deposit still holds anything beyond the locked resources. For example, 5
            // wood and 2 metal with 2 metal locked leaves 5 wood, so the result is true.
            if (!haveRemainResourcesToGather && IsStateReachedByAllModules(PCBuildingDerelictModule.State.Scavenged))
            {
                PCResourceSet exclusiveResources = ResourceSetFactory.Create();
                exclusiveResources.AddFromAnother(RDI.ResourceDepositsCollection);
                exclusiveResources.SubFromAnother(LockedResources);
                bool wasOnlyLockedResources = !exclusiveResources.IsEmpty();
                exclusiveResources.DestroyImmediate();
                return wasOnlyLockedResources;
            }
            return haveRemainResourcesToGather;
        }

        /// <summary>
        /// Works on a template-replaced copy so the caller's set is left unchanged, and destroys
        /// that copy afterwards.
        /// </summary>
        public void AddResources(PCResourceSet resourceSet, bool fromLocked)
        {
            var templateReplacedResourceSet = CreateResourceSetWithReplacedTemplates(resourceSet);
            if (fromLocked)
                LockedResources.AddFromAnother(templateReplacedResourceSet);

            RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance().AddResources(
                templateReplacedResourceSet);

            templateReplacedResourceSet.DestroyImmediate();
        }
        
        /// <summary>
        /// Mirror of AddResources. fromLocked defaults to true here, but RemoveModule passes the
        /// module's own locked flag.
        /// </summary>
        public void RemoveResources(PCResourceSet resourceSet, bool fromLocked = true)
        {
            var templateReplacedResourceSet = CreateResourceSetWithReplacedTemplates(resourceSet);
            if (fromLocked)
                LockedResources.SubFromAnother(templateReplacedResourceSet);
            
            RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance().RemoveResourcesFromDeposit(
                templateReplacedResourceSet);
            
            templateReplacedResourceSet.DestroyImmediate();
        }

        /// <summary>
        /// For each tribe template resource with Instant reveal whose tribe has a human resource,
        /// the amount moves to that human resource. For example, 3 of the template become 3 of the
        /// tribe's humans, and other templates stay as they are. The loop reads the original set,
        /// so editing the copy is allowed. The caller owns the returned set and must destroy it.
        /// </summary>
        private PCResourceSet CreateResourceSetWithReplacedTemplates(PCResourceSet resourceSet)
        {
            var templateReplacedResourceSet = ResourceSetFactory.Create();
            templateReplacedResourceSet.AddFromAnother(resourceSet);
            foreach (var res in resourceSet.ValueByResource)
            {
                if (ResourceManager.TryParseTribeTemplateResource(res.Key, null, out var tribe, out var replaceType))
                {
                    if (replaceType != PCResourceManager.TribeTemplateRevealType.Instant) continue;
                    if (!ResourceManager.TryGetHumanResource(tribe, out var human)) continue;
                    templateReplacedResourceSet.RemoveResource(res.Key);
                    templateReplacedResourceSet.AddResource(human, res.Value);
                }
            }

            return templateReplacedResourceSet;
        }

        /// <summary>
        /// The CanBeScavenged guard also refreshes LockedResources, which the time calculation
        /// below relies on. Every module that is scavengeable at this moment is marked as used by
        /// the request.
        /// </summary>
        public void RequestScavenge()
        {
            if (!CanBeScavenged()) return;

            LogisticManager.GetState().IncreaseLogisticAction();
            foreach (var module in DerelictModules.Where(module => module.CanBeScavenged))
                module.IsUsedByRequest = true;

            // The time is based on unlocked stacks only and rounded up. For example, 7.5 stacks
            // minus 2 locked gives 5.5, which becomes 6, and 6 times a duration of 10 gives 60.
            int resourceAmount = Mathf.CeilToInt(RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance()
                .ResourceDepositsCollection.StacksAmount - LockedResources.StacksAmount);
            ScavengeTotalTime = CalculateScavengeTime(resourceAmount);
            CurrentScavengeTime = 0;

            var tile = RelatedBuildingInstance.GetStructureInstance().CenterTile;
            ScavengingGroup = GenericFactory.Create<PCDepositGroup>();
            // The group covers only the center tile and starts with the current ignored list. Its
            // disposal is the only path shown that leads into CompleteCurrentScavenging.
            ScavengingGroup.Initialize(tile, tile, 0, false, true, null, true, null, IgnoredResources);
            ScavengingGroup.LogisticPriority.SetPriority(RelatedBuildingInstance.LogisticPriority);
            ScavengingGroup.EventGroupDisposed += OnScavengeGroupDisposed;

            CallDerelictScavengedRequestedEventInTelemetry();

            EventNonSerializedScavengeRequested?.Invoke();
            CoreEventScavengingStarted.Invoke();
        }

        /// <summary>
        /// A null resource is ignored. true removes the resource from the ignored list and false
        /// adds it without duplicates; a running group is updated as well.
        /// </summary>
        public void SetResourceGather(PCResource resource, bool toggle)
        {
            if (resource == null) return;

            if (toggle && IgnoredResources.Contains(resource))
                IgnoredResources.Remove(resource);
            else if (!toggle && !IgnoredResources.Contains(resource))
                IgnoredResources.Add(resource);

            if (ScavengingGroup)
                ScavengingGroup.SetResourceGathering(resource, toggle);
        }

        private int CalculateScavengeTime(int resourceAmount)
        {
            return resourceAmount * Defaults.Data.ScavengingDerelictDuration;
        }

        /// <summary>
        /// Progress is added without clamping to ScavengeTotalTime, so the fraction can go above 1.
        /// </summary>
        public void IncreaseCurrentScavengeProgress(float value)
        {
            CurrentScavengeTime += value;
            EventNonSerializedScavengeProgressUpdated?.Invoke();
        }

        private void OnScavengeGroupDisposed(PCDepositGroup depositGroup)
        {
            CompleteCurrentScavenging();
        }

        /// <summary>
        /// ScavengingGroup is cleared first so that the CanApproachForEvent call near the end is
        /// not blocked by the finished group. The scavenged-derelict counter and telemetry fire
        /// only when some module was actually held by the request.
        /// </summary>
        public void CompleteCurrentScavenging()
        {
            ScavengingGroup = null;

            LogisticManager.GetState().DecreaseLogisticAction();

            var usedByRequestModules = DerelictModules
                .Where(module => module.IsUsedByRequest)
                .ToArray();
            if (!usedByRequestModules.IsNullOrEmpty())
            {
                BuildingManager.GetState().IncreaseDerelictsScavengedCount();
                CallDerelictScavengedEventInTelemetry();
            }

            // The deposit's contents minus the raw resources of the locked modules is what the
            // unlocked modules could still yield.
            PCResourceSet tookResources = RelatedBuildingInstance.ProvideStructureInstance
                .GetResourceDepositInstance().ResourceDepositsCollection;
            PCResourceSet scavengedResourceSet = ResourceSetFactory.Create();
            scavengedResourceSet.AddFromAnother(tookResources);
            
            foreach (var module in DerelictModules.Where(module => module.IsLocked).ToList())
            {
                scavengedResourceSet.SubFromAnother(module.DataInstance.Resources);
            }
            
            scavengedResourceSet.RemoveAllEmpty();
            // When nothing remains for them, the requested modules become Scavenged and disappear.
            // Otherwise they are released so a later request can pick them up again.
            if (scavengedResourceSet.IsEmptyOrHasEmptyResources())
            {
                foreach (var module in usedByRequestModules)
                {
                    module.CurrentState = PCBuildingDerelictModule.State.Scavenged;
                    module.Disappear();
                }
            }
            else
            {
                foreach (var module in usedByRequestModules)
                    module.IsUsedByRequest = false;
            }

            scavengedResourceSet.DestroyImmediate();
            EventNonSerializedScavengeCompleted?.Invoke();
            if (CanApproachForEvent())
                EventNonSerializedApproachAvailabilityChanged?.Invoke();
            
            // Cleared last, so the next scavenge starts with every resource turned on.
            IgnoredResources.Clear();
        }

        /// <summary>
        /// True only while a group exists and that group reports it can be deleted.
        /// </summary>
        public bool CanCancelScavenge
        {
            get
            {
                if (!ScavengingGroup) return false;

                return ScavengingGroup.CanBeDeleted();
            }
        }

        /// <summary>
        /// Modules are released before the group is disposed. The structure's NoWarehouse and
        /// UnreachableArea states are removed afterwards.
        /// </summary>
        public void CancelScavenge()
        {
            if (!CanCancelScavenge) return;

            foreach (var module in DerelictModules.Where(module => module.IsUsedByRequest))
                module.IsUsedByRequest = false;
            ScavengingGroup.Dispose();

            var statesManager = RelatedBuildingInstance.GetStructureInstance().StatesManager;
            statesManager.RemoveState(PCStructureStateData.StructureState.NoWarehouse);
            statesManager.RemoveState(PCStructureStateData.StructureState.UnreachableArea);
        }

        /// <summary>
        /// Each of these is true when at least one module meets its condition, and false when there
        /// are no modules.
        /// </summary>
        public bool HasAnyKeyLock => DerelictModules.Any(module => module.KeyLock);
        public bool HasAnyDeconstructionKeyLock => DerelictModules.Any(module => module.DeconstructionKeyLock);
        public bool HasAnyDeconstructionTechLock => DerelictModules.Any(module => module.HasDeconstructionTechLock);
        public bool HasAnyDeconstructionSkillLock => DerelictModules.Any(module => module.HasDeconstructionSkillLock);
        public bool CanUseAnyKey => DerelictModules.Any(module => module.CanUseAccessKey());
        public bool CanUseAnyDeconstructionKey => DerelictModules.Any(module => module.CanUseDeconstructionKey());

        /// <summary>
        /// Calls every module in turn; each module decides for itself whether a key applies.
        /// </summary>
        public void UseKeys()
        {
            DerelictModules.ForEach(module => module.UseAccessKey());
        }

        public void UseDeconstructionKeys()
        {
            DerelictModules.ForEach(module => module.UseDeconstructionKey());
        }

        /// <summary>
        /// Pushes the building's new priority to a running scavenge group, if there is one.
        /// </summary>
        private void OnRelatedBuildingPriorityChanged(PCLogisticPriority priority)
        {
            if (ScavengingGroup != null)
                ScavengingGroup.LogisticPriority.SetPriority(priority);
        }

        //EVENT AND DERELICT MODULES

        public bool HasAnyIncidentReadyToActivate(out PCBuildingDerelictModule incidentOwner)
        {
            // Returns the first unlocked module with an undone incident event, in module order.
            incidentOwner = DerelictModules.FirstOrDefault(m => m.HasUndoneIncidentEvent && !m.IsLocked);
            return incidentOwner != null;
        }

        /// <summary>
        /// The module is registered as event owner together with the executor before its incident
        /// is activated.
        /// </summary>
        public void TryToActivateIncident(PCLogisticRequestExecutor executor)
        {
            if (HasAnyIncidentReadyToActivate(out var incidentOwner))
            {
                DerelictModulesDataManager.GetState().RegisterModuleEventOwner(incidentOwner, executor);
                incidentOwner.ActivateIncident();
            }
        }

        /// <summary>
        /// Cleanup runs only when the game controller allows it. It detaches the priority handler,
        /// disposes a running group and unregisters the event provider.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (RelatedBuildingInstance != null && RelatedBuildingInstance.LogisticPriority != null)
                    RelatedBuildingInstance.LogisticPriority.EventPriorityChanged -= OnRelatedBuildingPriorityChanged;
                if (ScavengingGroup != null) ScavengingGroup.Dispose();
                EventRequestsManager.UnregisterProvider(this);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Relies on the order of the State enum. For example, a module at a state below the
        /// requested one makes this false. An empty module list gives true.
        /// </summary>
        public bool IsStateReachedByAllModules(PCBuildingDerelictModule.State state)
        {
            return !DerelictModules.Any(m => m.CurrentState < state);
        }

        /// <summary>
        /// Also relies on enum order; an empty module list gives false.
        /// </summary>
        public bool IsStateReachedByAnyModule(PCBuildingDerelictModule.State state)
        {
            return DerelictModules.Any(m => m.CurrentState >= state);
        }

        public bool IsAnyModuleDuringScavenging()
        {
            return ScavengingGroup;
        }

        public bool HasAnyDeconstructionLock()
        {
            return DerelictModules.Any(m => m.HasDeconstructionLock);
        }

        /// <summary>
        /// The first module with an undone repeatable event, locked or not. The result comes from
        /// converting the module to bool.
        /// </summary>
        private bool TryGetRepeatableEventModule(out PCBuildingDerelictModule module)
        {
            module = DerelictModules.FirstOrDefault(m => m.HasUndoneRepeatableEvent);
            return module;
        }

        /// <summary>
        /// Collects modules that stored a travelers tribe ID during an encounter. TransferCitizens
        /// uses them.
        /// </summary>
        private bool TryGetTravelersDataModule(out List<PCBuildingDerelictModule> modules)
        {
            modules = DerelictModules.Where(m => !m.TraveletsTribeId.IsNullOrEmpty()).ToList();
            return modules.Count() > 0;
        }

        /// <summary>
        /// Shares the opening and wall rules with CanBeScavenged. It also needs no running
        /// scavenge, at least one module at Transmission state or later, and a module with an
        /// undone repeatable event.
        /// </summary>
        public bool CanApproachForEvent(bool ignoreReachability = false, bool ignoreLogisticLimits = false)
        {
            if (!ignoreLogisticLimits && !LogisticManager.GetState().CanStartNewLogisticAction
                || RelatedBuildingInstance.GetStructureInstance().CenterTile.IsInClosedTerrain())
                return false;

            if (ScavengingGroup || !IsStateReachedByAnyModule(PCBuildingDerelictModule.State.Transmission))
                return false;

            if (!ignoreReachability && !IsReachable())
                return false;

            if (!TryGetRepeatableEventModule(out _))
                return false;

            if (RelatedBuildingInstance.Building.Asset.Data.IsWall)
                if (!RelatedBuildingInstance.Building.Asset.Data.IsGate)
                    if (!TerrainGridManager.GetState().IsTerrainUnlocked(0))
                        return false;

            // The final CanBeScavenged call uses its default flags, so reachability and logistic
            // limits apply there even when this method was told to ignore them. It also refreshes
            // LockedResources. Approaching is only offered while scavenging is not.
            return !CanBeScavenged();
        }

        /// <summary>
        /// Reports the repeatable-event module's NoNameCitizenIndex, or 0 with false when there is
        /// no such module.
        /// </summary>
        public bool TryGetRepeatableEventModuleNoNameCitizenIndex(out int portraitIndex)
        {
            if (TryGetRepeatableEventModule(out var module))
            {
                portraitIndex = module.NoNameCitizenIndex;
                return true;
            }

            portraitIndex = 0;
            return false;
        }

        /// <summary>
        /// Counts a logistic action and registers this provider so the event request manager can
        /// create an approach request. UnsetEvent later reverses both the flag and the count.
        /// </summary>
        public void ApproachForEvent()
        {
            if (!CanApproachForEvent()) return;

            LogisticManager.GetState().IncreaseLogisticAction();
            CallDerelictApproachRequestedEventInTelemetry();
            EventRequestsManager.RegisterProvider(this);
            ApproachingEvent = true;
            EventNonSerializedApproachAvailabilityChanged?.Invoke();
        }

        /// <summary>
        /// The event chosen by the last StartEvent. OnEventInstanceStarted compares against it, and
        /// other derelicts' StartEvent calls check it to see whether this derelict's event is still
        /// showing or queued.
        /// </summary>
        [SerializeField]
        private PCGameEventInstance DerelictEventInstance;

        /// <remarks> Used for dialogues </remarks>
        [SerializeField]
        private PCLogisticRequestExecutor DerelictEventExecutor;

        /// <summary>
        /// Parameterless form used as the handler for the owner-changed event; it reuses the
        /// executor stored by the earlier call.
        /// </summary>
        private void StartEvent() => StartEvent(DerelictEventExecutor);

        /// <summary>
        /// The handler is detached first, so a deferred start retries only once per owner change.
        /// </summary>
        public void StartEvent(PCLogisticRequestExecutor eventInitializer)
        {
            var oldEventOwner = DerelictModulesDataManager.GetState().CurrentModuleEventOwner;
            DerelictModulesDataManager.GetState().EventCurrentModuleEventOwnerChanged -= StartEvent;

            if (!TryGetRepeatableEventModule(out var module))
                return;

            DerelictEventExecutor = eventInitializer;
            var currentGameEvent = GameEventsManager.GetState().GameEventsSelectionController.CurrentEvent;
            // When the previous owner's derelict event is the current event or is queued, the
            // start waits: it subscribes to the owner-changed event and returns, so two derelict
            // events never overlap.
            if (currentGameEvent != null &&
                oldEventOwner != null &&
                oldEventOwner.RelatedStructureInstance != null &&
                oldEventOwner.RelatedStructureInstance.BuildingInstance != null &&
                oldEventOwner.RelatedStructureInstance.BuildingInstance.DerelictModulesController != null &&
                (currentGameEvent ==
                      DerelictModulesDataManager.GetState().CurrentModuleEventOwner.RelatedStructureInstance
                          .BuildingInstance.DerelictModulesController.DerelictEventInstance
                      || GameEventsManager.GetState().GameEventsSelectionController.GetQueuedEvents.Any(e =>
                          e == DerelictModulesDataManager.GetState().CurrentModuleEventOwner.RelatedStructureInstance
                              .BuildingInstance.DerelictModulesController.DerelictEventInstance)))
            {
                DerelictModulesDataManager.GetState().EventCurrentModuleEventOwnerChanged += StartEvent;
                return;
            }

            PCCitizenTribe tribe = null;
            bool isEncounter = false;
            // First approach: set up the encounter, trigger the first-approach lag and clear the
            // potential approach resource. When a tribe was pulled, the new-clan event is forced
            // with the tribe leader as actor 1.
            if (!module.WasApproached)
            {
                isEncounter = SetEncounterCitizensCounts(module, out tribe);
                GameEventsManager.GetState().LagsController.TriggerLagByExplorationEvent1stApproach();
                module.PotentialApproachResource = null;

                if (tribe)
                {
                    var gameEvent = GameEventsManager.GetState().GetEventByID("city_newclandiscovered_h0");
                    gameEvent.NewClanDiscovered = tribe;
                    gameEvent.SetActor(1, tribe.TribeLeader.Actor);
                    gameEvent.ForceRequestEventActivation();
                }
            }
            else
            {
                // Later approaches look up the tribe by the ID stored on the module during the
                // first encounter.
                CitizenManager.TryGetTribeById(module.TraveletsTribeId, out tribe);
                GameEventsManager.GetState().LagsController.TriggerLagByExplorationEventNextApproach();
            }

            // WasApproached is still false on the first approach at this point, so the flag
            // reported is correct.
            CallDerelictApproachCompleteEventInTelemetry(!module.WasApproached);

            // The module's repeatable event comes first. It is replaced by the no-space event when
            // the tribe is not active and the community already has the maximum number of tribes.
            DerelictEventInstance = GameEventsManager.GetState().GetEventByID(module.GetRepeatableEvent);
            var activeTribes = CitizenManager.GetActiveTribes();

            if (tribe != null && !activeTribes.Contains(tribe) && 
                CitizenManager.GetActiveTribes().Count >= Defaults.MaxTribesInCommunity)
                DerelictEventInstance = GameEventsManager.GetState().GetEventByID("tribe_nospace_h0");

            // With no event yet and an inactive tribe, the tribe's own activation event is used
            // with that tribe in slot 1.
            if (DerelictEventInstance == null && tribe != null && !activeTribes.Contains(tribe))
            {
                var gameEvent = GameEventsManager.GetState().GetEventByID(tribe.ActivationEventID);
                gameEvent.SetTribe(1, tribe);

                DerelictEventInstance = gameEvent;
            }

            // With an encounter but no tribe pulled, the generic no-tribe encounter event is used.
            if (DerelictEventInstance == null && tribe == null && isEncounter)
                DerelictEventInstance = GameEventsManager.GetState().GetEventByID("tribe_encounter_notribe_h0");

            // Subscribed before the activation request below; it is removed on the failure path or
            // by OnEventInstanceStarted.
            GameEventsManager.GetState().EventGameEventActivated += OnEventInstanceStarted;
            if (DerelictEventInstance != null && tribe != null)
            {
                DerelictEventInstance.SetActor(1, tribe.TribeLeader.Actor);
                module.EncounterActor = tribe.TribeLeader.Actor;
            }

            if (DerelictEventInstance)
            {
                DerelictEventInstance.DerelicLocationTargetBuilding = RelatedBuildingInstance;
                // When activation is refused, every module's repeatable event is marked done and
                // the event is completed. TryGetRepeatableEventModule then finds nothing, so the
                // derelict no longer offers an approach.
                if (!DerelictEventInstance.ForceRequestEventActivation())
                {
                    Debug.LogError("[" + DerelictEventInstance.HubAsset.Data.ID +
                                   "]: there should not be events with starting condition at derelict (or conditions should always be true like city.Tribe 1 hasCitizens > 0)");
                    DerelictModulesDataManager.GetState().UnregisterModuleEventOwner();
                    GameEventsManager.GetState().EventGameEventActivated -= OnEventInstanceStarted;
                    foreach (var derelictModule in DerelictModules)
                        derelictModule.IsRepeatableEventDone = true;
                    CompleteEvent();
                }
                else
                {
                    // On success the encounter actor is taken back from the event. The small-event
                    // signal fires only for modules that were approached before.
                    module.EncounterActor = DerelictEventInstance.GetActor(1);
                    if (module.WasApproached)
                        CoreEventSmallNewGameEventOrQuestStarted?.Invoke();
                }
            }
            else
            {
                CompleteEvent();
                Debug.LogError("Derelict [" + RelatedBuildingInstance.Building.GetId() +
                               "] is not set up correctly. It should have event or/and travelers.");
            }

            // Set last, so every step above still sees whether this is the first approach.
            module.WasApproached = true;
        }

        /// <summary>
        /// Returns false only when the module finds no citizens or the tribe resource is missing. A
        /// failed tribe pull still returns true, with the tribe choice template as the resource.
        /// </summary>
        private bool SetEncounterCitizensCounts(PCBuildingDerelictModule derelictModule, out PCCitizenTribe tribe)
        {
            derelictModule.TraveletsTribeId = "";
            if (derelictModule.DataInstance.CitizensToFound == PCDataDerelictModulesTuple.ECitizensToFound.None)
            {
                tribe = null;
                return false;
            }

            if (derelictModule.DataInstance.CitizensToFound == PCDataDerelictModulesTuple.ECitizensToFound.Tribe2nd)
            {
                CitizenManager.GetState().TryPullOutEncounterTribe(out tribe, true);
                // The factory tribe id is set only when the pull finds a tribe.
                if (tribe)
                    QuestManager.GetState().FactoryTribeID = tribe.GetId();
            }
            else
                CitizenManager.GetState().TryPullOutEncounterTribe(out tribe, false);

            string tribeID = ResourceManager.TribeChoiceTemplate.Data.ID;
            if (tribe)
            {
                // Preset tribes share the "Tribe_AnyPreset" resource; the concrete tribe is
                // recovered later through TraveletsTribeId.
                tribeID = tribe.IsPreset ? "Tribe_AnyPreset" : tribe.GetAssetId();
                derelictModule.TraveletsTribeId = tribe.GetId();
            }

            var resource = ResourceManager.GetResource(tribeID);
            if (resource == null)
                return false;

            // Citizens are added only when the deposit holds no humans yet, so repeated calls do
            // not stack encounters.
            if (!derelictModule.RelatedStructureInstance.GetResourceDepositInstance().ResourceDepositsCollection.HasAnyHumans())
                derelictModule.AddResource(resource, CitizenManager.GetNextSemiRandomNumberOfCitizensForEncounter());

            return true;
        }

        /// <summary>
        /// Runs once per module, since a non-empty EncounterResourceSet returns early. It collects
        /// the resource cost of every CityHasResource condition across all of the event's choices.
        /// </summary>
        private void SetEncounterEffects(PCBuildingDerelictModule derelictModule)
        {
            if (DerelictEventInstance == null) return;
            if (!derelictModule.EncounterResourceSet.IsEmpty()) return;

            foreach (var choiseAsset in DerelictEventInstance.ChoicesAvailability.Keys)
            foreach (var conditionDescription in choiseAsset.ConditionDescriptionsReadOnly)
            {
                if (conditionDescription.Condition is PCConditionCityHasResource)
                {
                    var condition = conditionDescription.GetResourceCost(DerelictEventInstance);
                    derelictModule.EncounterResourceSet.AddResource(condition.Item1, condition.Item2);
                }
            }
        }

        /// <summary>
        /// Ignores any event other than this derelict's. For the matching event it registers the
        /// module owner with the stored executor, refreshes choice availability, records the
        /// encounter costs and unsubscribes.
        /// </summary>
        private void OnEventInstanceStarted(PCGameEventInstance eventInstance)
        {
            if (eventInstance != DerelictEventInstance) return;

            if (TryGetRepeatableEventModule(out var module))
            {
                DerelictModulesDataManager.GetState().RegisterModuleEventOwner(module, DerelictEventExecutor);
                if (DerelictEventInstance)
                    DerelictEventInstance.RefreshChoicesAvailability();

                SetEncounterEffects(module);
            }

            // The executor is sent back to base even when no repeatable-event module remains.
            DerelictEventExecutor.ReturnToBase();

            GameEventsManager.GetState().EventGameEventActivated -= OnEventInstanceStarted;
        }

        /// <summary>
        /// CanBeScavenged is called only after the owner's event is marked done; when it reports
        /// something to take, found citizens are transferred after the callback. UnsetEvent lowers
        /// the logistic count before the final CanBeScavenged, so the automatic RequestScavenge
        /// sees the freed slot.
        /// </summary>
        public void CompleteEvent(Action onEventDone = null)
        {
            if (DerelictModulesDataManager.GetState().CurrentModuleEventOwner)
            {
                DerelictModulesDataManager.GetState().CurrentModuleEventOwner.IsRepeatableEventDone = true;
                var eventWasDone = CanBeScavenged(true, true);
                onEventDone?.Invoke();
                if (eventWasDone)
                    TransferCitizens();
                UnsetEvent();
            }

            // The provider stays registered while any module still has an undone repeatable event.
            if (!TryGetRepeatableEventModule(out _))
                EventRequestsManager.UnregisterProvider(this);

            if (CanBeScavenged())
                RequestScavenge();
        }

        /// <summary>
        /// Cancelable only while approaching and while the registered request has no executor
        /// assigned.
        /// </summary>
        public bool CanApproachBeCanceled() => ApproachingEvent
                                               && EventRequestsManager.GetProvidersAndRequestsDictionary().TryGetValue(this, out var approachRequest) 
                                               && approachRequest.Executor == null;

        public bool TryGetApproachRequest(out PCLogisticRequestEvent approachRequest)
        {
            if (EventRequestsManager.GetProvidersAndRequestsDictionary().TryGetValue(this, out var request))
            {
                approachRequest = request;
                return true;
            }

            approachRequest = null;
            return false;
        }

        /// <summary>
        /// Clears the owner, flag and logistic count, then removes the provider and its request.
        /// </summary>
        public void CancelEvent()
        {
            UnsetEvent();
            EventRequestsManager.UnregisterProvider(this);
        }

        /// <summary>
        /// Lowers the count that ApproachForEvent raised, so it must run once per approach.
        /// </summary>
        private void UnsetEvent()
        {
            DerelictModulesDataManager.GetState().UnregisterModuleEventOwner();
            ApproachingEvent = false;

            LogisticManager.GetState().DecreaseLogisticAction();
            EventNonSerializedApproachAvailabilityChanged?.Invoke();
        }

        /// <summary>
        /// Works on the unlocked deposit contents. When the executor's base building holds
        /// travelers, citizens go there; when that base is a scavenger camp whose expedition
        /// building is packing, they are moved onto that moving building.
        /// </summary>
        private void TransferCitizens()
        {
            PCResourceDepositInstance RDI = RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance();
            PCResourceSet takenResSet = ResourceSetFactory.Create();
            PCResourceSet humansToTransfer = ResourceSetFactory.Create();
            takenResSet.AddFromAnother(RDI.ResourceDepositsCollection);
            takenResSet.SubFromAnother(LockedResources);

            PCMovingBuildingInstance packingScavengerCamp = null;
            IPCBuildingFunctionModuleTravelersHolderProvider functionModuleTravelersHolderProvider = null;
            var executorBase = DerelictModulesDataManager.GetState().CurrentModuleEventInitializer.ExecutorBase;
            if (executorBase != null && executorBase.RelatedWorkforce.GetWorkforceProvider() is PCBuildingInstance executorBuilding)
            {
                functionModuleTravelersHolderProvider = executorBuilding.ActiveFunction as IPCBuildingFunctionModuleTravelersHolderProvider;
                if (executorBuilding && executorBuilding.ActiveFunction is PCBuildingFunctionScavengerCamp scavengerCamp &&
                    scavengerCamp.RelatedExpeditionSlot)
                {
                    var slotExpeditionMovingBuild = scavengerCamp.RelatedExpeditionSlot.RelatedExpeditionBuildingMovingInstance;
                    if (slotExpeditionMovingBuild && slotExpeditionMovingBuild.DeconstructionCommand && 
                        slotExpeditionMovingBuild.DeconstructionCommand.IsPackingProcess)
                    {
                        packingScavengerCamp = slotExpeditionMovingBuild;
                    }
                }
            }
            
            var createdCitizens = new List<PCCitizen>();
            foreach (var res in takenResSet.ValueByResource)
            {
                if (ResourceManager.IsHumanResource(res.Key, out var tribe))
                {
                    humansToTransfer.AddResource(res.Key, res.Value);
                    // A preset tribe resource with no tribe is resolved through the modules'
                    // stored tribe IDs. Each lookup overwrites tribe, so with several modules the
                    // last one's result is used.
                    if (tribe == null && res.Key.GetId() == "Tribe_AnyPreset")
                    {
                        if (!TryGetTravelersDataModule(out var travelersDataModules))
                        {
                            Debug.LogError("there is no derelic module");
                            continue;
                        }

                        foreach(var travelersDataModule in travelersDataModules)
                        if (!CitizenManager.TryGetTribeById(travelersDataModule.TraveletsTribeId, out tribe))
                            Debug.LogError("No tribe with id: [" + travelersDataModule.TraveletsTribeId + "]");
                    }

                    // Without a travelers holder, citizens join the tribe and the cluster in range
                    // of the executor base's tile, with the "Rescued" reason.
                    if (functionModuleTravelersHolderProvider != null)
                        createdCitizens.AddRange(functionModuleTravelersHolderProvider.TravelersHolderModule.CreateAndAddTravelers(tribe, res.Value, true, RelatedBuildingInstance.LogisticPoint));
                    else
                    {                       
                        var houseCluster = ClusterManager.GetClusterWithTileInRange(DerelictModulesDataManager.GetState().CurrentModuleEventInitializer.ExecutorBase.LogisticPoint.Tile);
                        var citizens = tribe.TribeCitizensManager.AddCitizens(res.Value, RelatedBuildingInstance.LogisticPoint) as List<PCCitizen>;
                        createdCitizens.AddRange(citizens);
                        houseCluster.ClusterCitizenManager.AddCitizens(citizens, "Rescued");
                    }
                        
                }
            }
            
            if (packingScavengerCamp)
            {
                functionModuleTravelersHolderProvider.TravelersHolderModule.UnsettleAllTravelers();
                packingScavengerCamp.AddTravelers(createdCitizens);
            }

            // Staggers departures: Random.Range(2, 4) gives 2 or 3. For example, the first citizen
            // gets delayMax 3 and a delay of 0 to 2, and the next starts from 3. Citizens without
            // a position command are skipped and do not advance the delay. Only citizens after the
            // first get the group offset.
            int delay = 0;
            bool affterFirstCitizen = false;
            foreach(var citizen in createdCitizens)
            {               
                if (citizen.PositionManager.PositionChangeCommand == null) continue;
                var delayMax = delay + Random.Range(2, 4);
                citizen.PositionManager.PositionChangeCommand.Delay = Random.Range(delay, delayMax);
                citizen.PositionManager.IncreaseOffsetForGroup = affterFirstCitizen;
                affterFirstCitizen = true;
                delay = delayMax;
            }

            // Only the human resources leave the deposit; everything else stays for scavenging.
            RDI.RemoveResourcesFromDeposit(humansToTransfer);
            takenResSet.DestroyImmediate();
            humansToTransfer.DestroyImmediate();
        }

        //HELPERS

        public bool HasAnyResourceSelectedForScavenge()
        {
            // Compares the number of distinct unlocked, non-empty resource kinds with the number
            // of ignored resources. For example, 3 kinds with 1 ignored gives true.
            PCResourceSet resourcesInDeposit = ResourceSetFactory.Create();
            resourcesInDeposit.AddFromAnother(RelatedBuildingInstance.GetStructureInstance().GetResourceDepositInstance()
                .ResourceDepositsCollection);
            resourcesInDeposit.SubFromAnother(LockedResources);
            resourcesInDeposit.RemoveAllEmpty();
            return (resourcesInDeposit.ValueByResource.Count - IgnoredResources.Count) > 0;
        }

        public void ClearIgnoredResources() => IgnoredResources.Clear();

        #region Telemetry Events

        /// <summary>
        /// Skipped while the telemetry host is not initialized. first_approach is true only for the
        /// first request sent while telemetry is on, because the serialized flag is set right
        /// after.
        /// </summary>
        private void CallDerelictApproachRequestedEventInTelemetry()
        {
            if (!TelemetryManager.HostIsInitialized) return;
            var data = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                derelict_identifier = RelatedBuildingInstance.GetAssetID(),
                tick = TimeManager.CurrentTick,
                first_approach = !Telemetry_WasAlreadyApprouched
            };
            Telemetry_WasAlreadyApprouched = true;
            TelemetryManager.TrySetEvent("derelict_approach_requested", data);
        }

        /// <summary>
        /// isFirst comes from the module's WasApproached. This call also sets the shared approach
        /// flag.
        /// </summary>
        private void CallDerelictApproachCompleteEventInTelemetry(bool isFirst)
        {
            if (!TelemetryManager.HostIsInitialized) return;
            Telemetry_WasAlreadyApprouched = true;
            var data = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                derelict_identifier = RelatedBuildingInstance.GetAssetID(),
                tick = TimeManager.CurrentTick,
                first_approach = isFirst,
            };
            TelemetryManager.TrySetEvent("derelict_approach_complete", data);
        }

        [SerializeField]
        private bool Telemetry_WasAlreadyApprouched;

        /// <summary>
        /// Uses its own serialized flag for the first scavenge request, reported under the
        /// first_approach key.
        /// </summary>
        private void CallDerelictScavengedRequestedEventInTelemetry()
        {
            if (!TelemetryManager.HostIsInitialized) return;
            var data = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                derelict_identifier = RelatedBuildingInstance.GetAssetID(),
                tick = TimeManager.CurrentTick,
                first_approach = !Telemetry_WasAlreadyScavenged
            };
            Telemetry_WasAlreadyScavenged = true;
            TelemetryManager.TrySetEvent("derelict_scavenged_requested", data);
        }

        private void CallDerelictScavengedEventInTelemetry()
        {
            if (!TelemetryManager.HostIsInitialized) return;
            var data = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                derelict_identifier = RelatedBuildingInstance.GetAssetID(),
                tick = TimeManager.CurrentTick
            };
            TelemetryManager.TrySetEvent("derelict_scavenged_complete", data);
        }
        
        [SerializeField]
        private bool Telemetry_WasAlreadyScavenged;

        #endregion        
        /// <summary>
        /// Only unlocked modules with a token flagged as a scavenge token are tried.
        /// TryToObtainToken decides each outcome, and only tokens obtained are returned.
        /// </summary>
        public List<PCToken> PullAvailableScavengeTokens()
        {
            var tokens = new List<PCToken>();
            foreach (var module in _DerelictModules)
            {
                if (module.IsLocked) continue;
                if (module.AvailableToken == null) continue;
                if (!module.AvailableToken.Asset.Data.ScavengeToken) continue;
                if (module.TryToObtainToken(out var t)) tokens.Add(t);
            }
            
            return tokens;
        }

        /// <returns>module's token and its chance to be dropped</returns>
        public List<KeyValuePair<PCToken, int>> GetUnlockedTokensAndChances()
        {
            // Lists the tokens of unlocked modules whatever their ScavengeToken flag, each paired
            // with the chance from the module asset. Nothing is rolled or obtained here.
            var modulesAndTokens = new List<KeyValuePair<PCToken, int>>();
            foreach (var module in _DerelictModules.Where(m => !m.IsLocked))
            {
                if (module.AvailableToken != null)
                    modulesAndTokens.Add(new KeyValuePair<PCToken, int>(module.AvailableToken, module.DataInstance.Asset.Data.TokenChance));
            }
            
            return modulesAndTokens;
        }
    }
}
