/*
 * Keeps a group of resource deposit buildings found inside a grid area, plus its resource list,
 * summed resource set, state flags and per-resource gathering registrations, in step with those
 * buildings. Initialize scans the area and admits buildings through AddBuilding's filters. It may
 * then fold itself into a larger existing group, or else register with the group manager;
 * ReInitialize later diffs a new area against the current selection. Building, deposit, state and
 * workforce events feed AddBuilding, RemoveBuilding and the refresh methods, which rebuild the
 * ResourceData list and resource set and rebind each deposit's gathering group. After many changes
 * the group checks whether anything is left to scavenge and, when AutoDispose is set, disposes
 * itself; nested GridArea finds the structures and ResourceData totals one resource across
 * deposits.
 */
using PC.Citizens;
using PC.Logistics;
using PC.TerrainGrid;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using Zenject;
using Object = UnityEngine.Object;
using Sirenix.Utilities;
using PCWorldObjectVisibility = PC.TerrainGrid.PCTerrainGridTileVisibilityController.Visibility;

namespace PC.Buildings
{
    /// <summary>
    /// Serves as its own logistic priority and dedicated-workforce provider; the priority object is
    /// created in Initialize with this group as its owner and disposed in Dispose.
    /// </summary>
    public class PCDepositGroup : VMSerializableScriptableObject, IDepositGroup, IPCLogisticPriorityProvider, IPCDedicatedCitizenWorkforceProvider
    {
        /// <summary>
        /// Replaced as a whole by Initialize and ReInitialize; OnBuildingInstanceCreated runs its
        /// structure scan again for each newly created building.
        /// </summary>
        [UnityEngine.SerializeField] private GridArea _SelectedArea = default;

        /// <summary>
        /// Used twice: Create(this) builds the group's own running set, and the parameterless
        /// Create in GetFullResourceSet builds a fresh set for each call.
        /// </summary>
        [Inject] private PCResourceSet.Factory ResourceSetFactory = default;
        /// <summary>
        /// Rebuilt from scratch by RefreshResourceSet and adjusted by single changes in
        /// OnDepositResourceSetValueChanged, so it must exist before the first building is added.
        /// </summary>
        [UnityEngine.SerializeField] private PCResourceSet _ResourceSet = default;
        /// <summary>
        /// Buildings currently in the group; every removal path takes a building out of this set.
        /// </summary>
        [UnityEngine.SerializeField] private HashSet<PCBuildingInstance> _SelectedBuildings = new HashSet<PCBuildingInstance>();
        /// <summary>
        /// Filled together with _SelectedBuildings, but emptied only when a building is removed
        /// because of its disposal or replacement, or by Clear. Buildings that ReInitialize drops
        /// from a shrunken area therefore stay covered here.
        /// </summary>
        [UnityEngine.SerializeField] private HashSet<PCBuildingInstance> _CoveredBuildings = new HashSet<PCBuildingInstance>();
        /// <summary>
        /// One entry per resource that the deposits hold with a nonzero amount; SetResources keeps
        /// existing entries, so a resource the player switched off stays off across rebuilds.
        /// </summary>
        [UnityEngine.SerializeField] private List<ResourceData> _Resources = new List<ResourceData>();
        /// <summary>
        /// Deposit instances of the selected buildings. New ResourceData entries keep a reference
        /// to this same set, so their amounts follow it as deposits join or leave.
        /// </summary>
        [UnityEngine.SerializeField] private HashSet<PCResourceDepositInstance> _Depots = new HashSet<PCResourceDepositInstance>();
        [UnityEngine.SerializeField] private PCLogisticPriority _LogisticPriority = default!;

        [Inject] private PCDepositGroupManager GroupManager = default;
        [Inject] private PCTerrainGridController GridController = default;
        [Inject] private PCBuildingManager BuildingManager = null;
        [Inject] private PCTelemetryManager TelemetryManager = null;
        [Inject] private ITimeManager TimeManager = null;
        [Inject] private PCLogisticManager LogisticManager = null;
        [Inject(Id = "CoreEventScavengingSuccessfullyFinished")] private VMEventVoid CoreEventScavengingSuccessfullyFinished = default;

        [field: UnityEngine.SerializeField]
        public event Action<PCDepositGroup> EventGroupDisposed = default!;

        [field: UnityEngine.SerializeField]
        public event Action<PCDepositGroup> EventDepositDisposed = default!;

        [field: UnityEngine.SerializeField]
        public event Action<IDepositGroup, PCBuildingInstance> EventBuildingAdded = default!;

        [field: UnityEngine.SerializeField]
        public event Action<IDepositGroup, PCBuildingInstance> EventBuildingRemoved = default!;

        [field: UnityEngine.SerializeField]
        public event Action<IDepositGroup, PCResource> EventResourceActivated = default!;

        [field: UnityEngine.SerializeField]
        public event Action<IDepositGroup, PCResource> EventResourceDeactivated = default!;

        [field: UnityEngine.SerializeField]
        public event Action<PCDepositGroup> EventWorkersCountChanged = default!;

        [field: UnityEngine.SerializeField]
        public event Action<PCDepositGroup> EventCurrentWorkersCountChanged = default!;

        /// <summary>
        /// Set at the very start of Dispose, so the nested Dispose calls that Clear can trigger
        /// through RemoveBuilding return at once.
        /// </summary>
        [UnityEngine.SerializeField] private bool _WasDisposed;
        /// <summary>
        /// When true, the group disposes itself as soon as CheckHaveSomethingToScavengeNow finds
        /// nothing left; set from Initialize's autoDispose argument.
        /// </summary>
        [UnityEngine.SerializeField] private bool AutoDispose;
        /// <summary>
        /// Null admits a deposit of any type; otherwise AddBuilding rejects buildings whose deposit
        /// type is not in this set.
        /// </summary>
        [UnityEngine.SerializeField] private HashSet<PCResourceDeposit>? DepositsFilter;

        [field: UnityEngine.SerializeField]
        public PCStructureStatesManager StatesManager { get; private set; }

        [field: UnityEngine.SerializeField]
        public bool IsSelectable { get; private set; }

        [field: UnityEngine.SerializeField]
        public PCCitizenWorkforce? DedicatedWorkforce { get; private set; }

        [field: UnityEngine.SerializeField]
        public bool IsHighlighted { get; private set; }

        [field: UnityEngine.SerializeField]
        public event Action<bool> EventHighlightChangedOfSelectedBuildingInDepositGroupRange = default!;

        /// <summary>
        /// Both totals are recomputed on each read from the primary workforce of every selected
        /// building; for example, two buildings with 3 and 2 working citizens give 5.
        /// </summary>
        public int CurrentWorkersCount => _SelectedBuildings.Sum(a => a.GetPrimaryWorkforce().WorkingCitizens.Count);
        public int TotalSlotsCount => _SelectedBuildings.Sum(a => a.GetPrimaryWorkforce().GetWorkforceSlots());
        public IReadOnlyCollection<PCBuildingInstance> SelectedBuildings => _SelectedBuildings;
        public IReadOnlyCollection<PCBuildingInstance> CoveredBuildings => _CoveredBuildings;
        public GridArea SelectedArea => _SelectedArea;
        public IReadOnlyList<ResourceData> Resources => _Resources;
        public PCResourceSet ResourceSet => _ResourceSet;
        public PCLogisticPriority LogisticPriority => _LogisticPriority;

        [field: UnityEngine.SerializeField]
        public event Action EventResourcesRecalculated = default!;
        public bool WasDisposed() => _WasDisposed;

        [field: UnityEngine.SerializeField]
        public bool IsDerelictsAllowed { get; private set; }

        [field: UnityEngine.SerializeField]
        public int InitialValueOfResources { get; private set; }

        public IReadOnlyCollection<PCResourceDepositInstance> DepositInstances => _Depots;

        /// <summary>
        /// Returns the group the caller must keep using: this group, or an existing larger group
        /// that already covers the same deposits, in which case this one is disposed. Injection has
        /// to happen first, because the factories and managers are used right away.
        /// </summary>
        public PCDepositGroup Initialize(PCTerrainGridTile tile1, PCTerrainGridTile tile2, int circleRange, bool isSelectable = true, bool isDerelictsAllowed = false, PCCitizenWorkforce? dedicatedWorkforce = null, bool autoDispose = true, HashSet<PCResourceDeposit>? depositsFilter = null, List<PCResource> ignoredResources = null)
        {
            // Created before any building is added, because AddBuildings ends with
            // RefreshResourceSet, which writes into this set.
            _ResourceSet = ResourceSetFactory.Create(this);
            SetParent(GroupManager.GetState());
            IsSelectable = isSelectable;
            IsDerelictsAllowed = isDerelictsAllowed;
            DedicatedWorkforce = dedicatedWorkforce;
            AutoDispose = autoDispose;
            DepositsFilter = depositsFilter;

            _LogisticPriority = GenericFactory.Create<PCLogisticPriority>(this)
                .Initialize(this, null);

            StatesManager = GenericFactory.Create<PCStructureStatesManager>(this);
            // Lets buildings created later inside the area join the group; Dispose removes this
            // handler.
            BuildingManager.GetState().EventBuildingInstanceCreated += OnBuildingInstanceCreated;
            _SelectedArea = new GridArea(tile1, tile2, circleRange, GridController);
            // Structures whose content is not a building become null in the cast and are filtered
            // out before AddBuildings applies its own checks.
            AddBuildings(_SelectedArea.GetStructures().Select(s => s.GetStructureContent() as PCBuildingInstance).Where(b => b != null).ToList()!);
            // Each ignored resource is switched off through SetResourceGathering, which can
            // dispose the group in this loop if nothing is left to scavenge and AutoDispose is
            // set.
            if (!ignoredResources.IsNullOrEmpty())
            {
                foreach (var res in ignoredResources)
                {
                    SetResourceGathering(res, false);
                }
            }

            if (IsSelectable)
            {
                // Only selectable groups count as a logistic action, and Dispose decrements under
                // the same test, so the count stays paired even when the merge below disposes this
                // group.
                LogisticManager.GetState().IncreaseLogisticAction();

                // Merging runs only for selectable groups; a group absorbed here is returned in
                // place of this one, which by then is disposed.
                if (MergeGroupsAndTryGetParentGroup(out var parentGroup))
                {
                    return parentGroup as PCDepositGroup;
                }
            }

            // Registration comes after the merge check, so a group folded into a parent never
            // registers.
            GroupManager.RegisterGroup(this);

            // Sums each deposit's initial amount once; for deposits starting at 200 and 50 the
            // value is 250.
            InitialValueOfResources = 0;
            foreach (var deposit in DepositInstances!)
            {
                InitialValueOfResources += deposit.InitialResourceAmountInDeposit;
            }


            return this;
        }

        /// <summary>
        /// Passes ignoreReserved as false, whereas the auto-dispose checks use the default true.
        /// </summary>
        public bool CanBeDeleted()
        {
            return CheckHaveSomethingToScavengeNow(false);
        }

        /// <summary>
        /// Compares this group against every other registered group. Groups this one fully covers
        /// are disposed, while a larger group that covers this one becomes the parent and this
        /// group disposes itself. Returns true only in the second case.
        /// </summary>
        private bool MergeGroupsAndTryGetParentGroup(out IDepositGroup? parentGroup)
        {
            parentGroup = null;
            // A group with no deposits neither absorbs nor joins any other.
            if (DepositInstances.Count == 0)
            {
                return false;
            }

            List<IDepositGroup> groupsToRemove = new();
            foreach (IDepositGroup group in GroupManager.Groups!)
            {
                if (group == this)
                {
                    continue;
                }

                // With equal deposit counts the other group is tested as the smaller one, so of
                // two identical groups the existing one is disposed and this one is kept.
                if (group.DepositInstances.Count <= DepositInstances.Count)
                {
                    if (ContainsAllDeposits(group, this))
                    {
                        groupsToRemove.Add(group);
                    }
                }
                else
                {
                    if (ContainsAllDeposits(this, group))
                    {
                        parentGroup = group;
                        Dispose();
                        return true;
                    }
                }
            }

            // Disposal is deferred until after the loop over the manager's groups has finished.
            foreach (IDepositGroup group in groupsToRemove)
            {
                group.Dispose();
            }

            return false;

            // True when every deposit of smallerGroup is in biggerGroup and every resource entry
            // of smallerGroup has a match in biggerGroup with the same Active flag. For example,
            // Iron active in the smaller group but inactive in the bigger one fails, as does a
            // resource missing from the bigger list.
            static bool ContainsAllDeposits(IDepositGroup smallerGroup, IDepositGroup biggerGroup)
            {
                foreach (PCResourceDepositInstance deposit in smallerGroup.DepositInstances!)
                {
                    if (!biggerGroup.DepositInstances.Contains(deposit))
                    {
                        return false;
                    }
                }
                foreach (var resSmaller in smallerGroup.Resources!)
                {
                    bool contains = false;
                    foreach (var resBigger in biggerGroup.Resources!)
                    {
                        if (resBigger.Resource == resSmaller.Resource)
                        {
                            contains = resBigger.Active == resSmaller.Active;
                            break;
                        }
                    }
                    if (!contains)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Moves the group to a new area by diffing against the current selection: buildings no
        /// longer in range are removed, then new ones are added through AddBuildings, which
        /// refreshes once at the end.
        /// </summary>
        public void ReInitialize(PCTerrainGridTile tile1, PCTerrainGridTile tile2, int circleRange)
        {
            _SelectedArea = new GridArea(tile1, tile2, circleRange, GridController);
            List<PCBuildingInstance> selectedBuildings = _SelectedArea.GetStructures().Select(s => s.GetStructureContent() as PCBuildingInstance).Where(b => b != null).ToList()!;
            List<PCBuildingInstance> toAdd = selectedBuildings.Where(b => !SelectedBuildings!.Contains(b)).ToList();
            List<PCBuildingInstance> toRemove = SelectedBuildings!.Where(b => !selectedBuildings.Contains(b)).ToList();

            // Removed buildings stay in _CoveredBuildings, and neither a refresh nor an
            // auto-dispose check runs here, so the group survives until the additions are in.
            RemoveBuildings(toRemove, false);
            AddBuildings(toAdd);
        }

        /// <summary>
        /// Static preview of what a group over this area would contain; nothing is registered or
        /// subscribed. The filters largely mirror AddBuilding's, with no deposits filter, and
        /// locked deposits are dropped before the resources are computed.
        /// </summary>
        public static void GetSelectedData(PCTerrainGridTile tile1, PCTerrainGridTile tile2, int circleRange, PCTerrainGridController gridController, out List<PCBuildingInstance> selectedBuildings, out List<ResourceData> selectedResources, bool isDerelictsAllowed, bool excludeHidden = false)
        {
            GridArea areaToSelect = new GridArea(tile1, tile2, circleRange, gridController);
            selectedResources = new List<ResourceData>();
            selectedBuildings = areaToSelect.GetStructures().Select(s => s.GetStructureContent() as PCBuildingInstance).Where(b => b != null && b.IsUsedOnlyByGroup() && (!b.Building.IsDerelict || isDerelictsAllowed) && b.LogisticPoint.Tile.IsHighRegionAvailable() && !b.LogisticPoint.Tile.IsInClosedTerrain()).ToList()!;
            // With excludeHidden set, deposits whose structure is Hidden are left out of the
            // resource totals, though their buildings stay in selectedBuildings.
            List<PCResourceDepositInstance> deposits = selectedBuildings.Select(b => b.GetStructureInstance().GetResourceDepositInstance()).Where(d => !d.ResourceDeposit.IsLocked() && (!excludeHidden || d.GetStructureInstance().Visibility != PCWorldObjectVisibility.Hidden)).ToList();
            selectedResources = SetResources(deposits, selectedResources);
        }

        /// <summary>
        /// Handles a building created over a deposit inside the area, which is commonly a
        /// replacement of the building already bound to that deposit instance.
        /// </summary>
        private void OnBuildingInstanceCreated(PCBuildingInstance createdBuilding)
        {
            // Leaves early when the created building has no resource deposit or its structure lies
            // outside the current area scan.
            if (!createdBuilding.Building.ResourceDeposit || !SelectedArea.GetStructures().Contains(createdBuilding.GetStructureInstance()))
            {
                return;
            }

            PCResourceDepositInstance deposit = createdBuilding.GetStructureInstance().GetResourceDepositInstance();
            PCBuildingInstance existingBuilding = _SelectedBuildings.FirstOrDefault(b => b.GetStructureInstance().GetResourceDepositInstance() == deposit);
            // The old building is removed without a refresh and as if disposed, so it also leaves
            // _CoveredBuildings before the new one is tried.
            if (existingBuilding)
            {
                RemoveBuilding(existingBuilding, false, true);
            }

            AddBuilding(createdBuilding, true);
            // When the old building was removed but AddBuilding rejected the new one, nothing has
            // refreshed yet. The set and list are rebuilt here, and RefreshResources(true) may
            // dispose the group.
            if (existingBuilding && !_SelectedBuildings.Contains(createdBuilding))
            {
                RefreshResourceSet();
                RefreshResources(true);
            }
        }

        /// <summary>
        /// Adds each building without a refresh and then refreshes the list and set once at the
        /// end.
        /// </summary>
        private void AddBuildings(ICollection<PCBuildingInstance> buildings)
        {
            foreach (PCBuildingInstance building in buildings)
            {
                AddBuilding(building);
            }

            RefreshResources();
            RefreshResourceSet();
        }

        /// <summary>
        /// Always removes as if by disposal, so the buildings also leave _CoveredBuildings. The
        /// flag only decides whether the list and set are refreshed afterwards; no auto-dispose
        /// check runs here.
        /// </summary>
        private void RemoveBuildings(ICollection<PCBuildingInstance> buildings, bool withRefreshAndAutoDispose = true)
        {
            foreach (PCBuildingInstance building in buildings)
            {
                RemoveBuilding(building, false, true);
            }

            if (withRefreshAndAutoDispose)
            {
                RefreshResources();
                RefreshResourceSet();
            }
        }

        /// <summary>
        /// Admits a building only when it is used only by groups, is not a disallowed derelict, and
        /// has an unlocked deposit that passes DepositsFilter and sits on an available high-region
        /// tile outside closed terrain. A rejected building changes no group state.
        /// </summary>
        private void AddBuilding(PCBuildingInstance buildingInstance, bool refreshResources = false)
        {
            if (!buildingInstance.IsUsedOnlyByGroup())
            {
                return;
            }

            if (buildingInstance.Building.IsDerelict && !IsDerelictsAllowed)
            {
                return;
            }

            // This registration runs before the deposit checks below, so it happens even for a
            // scavenge building those checks then reject.
            if (buildingInstance.ActiveFunction is PCBuildingFunctionScavenge buildingFunction)
            {
                buildingFunction.RequestProvider.RegisterProvider();
                buildingInstance.GetStructureInstance().StructureResourceManager.RegisterProvider();
            }

            PCResourceDepositInstance deposit = buildingInstance.GetStructureInstance().GetResourceDepositInstance();
            // The implicit bool test on the deposit covers both a missing and a destroyed Unity
            // object.
            if (!deposit || deposit.ResourceDeposit.IsLocked())
            {
                return;
            }
            if (DepositsFilter != null)
            {
                if (!DepositsFilter.Contains(deposit.ResourceDeposit))
                {
                    return;
                }
            }
            if (!deposit.GetStructureInstance().LogisticPoint.Tile.IsHighRegionAvailable())
            {
                return;
            }
            if (deposit.GetStructureInstance().LogisticPoint.Tile.IsInClosedTerrain())
            {
                return;
            }

            // A building already present does not duplicate anything, since all three collections
            // are sets.
            _SelectedBuildings!.Add(buildingInstance);
            _CoveredBuildings!.Add(buildingInstance);
            _Depots!.Add(deposit);

            // Removing before adding keeps at most one value-changed handler even when the same
            // building is added again.
            deposit.EventResourceValueChanged -= OnDepositResourceSetValueChanged;
            deposit.EventResourceValueChanged += OnDepositResourceSetValueChanged;

            deposit.EventDepositRemove += OnDepositRemove;
            deposit.EventDepositEmpty += OnDepositEmpty;

            // Lets the group drop the building when its structure is disposed; see
            // OnStructureDisposed.
            buildingInstance.GetStructureInstance().WorldObjectDisposedListeners += OnStructureDisposed;

            // Copies the building's current states into the group, mapping the two warehouse and
            // unreachable states onto their group-level forms; later changes arrive through the
            // handlers subscribed next.
            AddStructureStatesToGroup(buildingInstance.GetStructureInstance().StatesManager);

            buildingInstance.GetStructureInstance().StatesManager.StateAdded += OnDepositBuildingStateAdded;
            buildingInstance.GetStructureInstance().StatesManager.StateRemoved += OnDepositBuildingStateRemoved;

            // Both controllers are unpaused for every admitted building; RemoveBuilding pauses
            // them again only when the building is left in no group.
            buildingInstance.WarehouseStateController.Unpause();
            buildingInstance.RequestAccessibilityStateController.Unpause();

            IReadOnlyList<PCCitizenWorkforce>? workforces = buildingInstance.GetWorkforces();
            if (workforces != null)
            {
                foreach (PCCitizenWorkforce workforce in workforces)
                {
                    if (workforce != null)
                    {
                        // The same remove-then-add pattern keeps a single handler per workforce,
                        // so each citizen change raises EventCurrentWorkersCountChanged once for
                        // this group.
                        workforce.EventCitizenAdded -= OnCitizenAddedToWorkforce;
                        workforce.EventCitizenAdded += OnCitizenAddedToWorkforce;
                        workforce.EventCitizenRemoved -= OnCitizenRemovedFromStructureWorkforce;
                        workforce.EventCitizenRemoved += OnCitizenRemovedFromStructureWorkforce;
                    }
                }
            }
            if (refreshResources)
            {
                RefreshResources();
                RefreshResourceSet();
            }

            // Group listeners are told first, then the building is told which group now holds it.
            EventBuildingAdded?.Invoke(this, buildingInstance);
            buildingInstance.OnAddedToDepositGroup(this);
        }

        /// <summary>
        /// Undoes AddBuilding's subscriptions. withRefreshAndAutoDispose rebuilds resources and may
        /// dispose the group; byBuildingDisposeOrReset also drops the building from
        /// _CoveredBuildings. bySuccessfulScavengingFinish raises the core scavenging event, but
        /// only if that auto-dispose happens.
        /// </summary>
        private void RemoveBuilding(PCBuildingInstance buildingInstance, bool withRefreshAndAutoDispose = true, bool byBuildingDisposeOrReset = false, bool bySuccessfulScavengingFinish = false)
        {
            IReadOnlyList<PCCitizenWorkforce>? workforces = buildingInstance.GetWorkforces();
            if (workforces != null)
            {
                foreach (PCCitizenWorkforce workforce in workforces)
                {
                    if (workforce != null)
                    {
                        workforce.EventCitizenAdded -= OnCitizenAddedToWorkforce;
                        workforce.EventCitizenRemoved -= OnCitizenRemovedFromStructureWorkforce;
                    }
                }
            }

            buildingInstance.GetStructureInstance().StatesManager.StateAdded -= OnDepositBuildingStateAdded;
            buildingInstance.GetStructureInstance().StatesManager.StateRemoved -= OnDepositBuildingStateRemoved;
            RemoveStructureStatesFromGroup(buildingInstance.GetStructureInstance().StatesManager);

            buildingInstance.GetStructureInstance().WorldObjectDisposedListeners -= OnStructureDisposed;
            _SelectedBuildings!.Remove(buildingInstance);

            // The controllers are paused only when the group manager reports the building in no
            // group, so a building shared with another group keeps working.
            if (!GroupManager.IsInAnyGroup(buildingInstance))
            {
                buildingInstance.WarehouseStateController.Pause();
                buildingInstance.RequestAccessibilityStateController.Pause();
            }

            if (byBuildingDisposeOrReset)
            {
                _CoveredBuildings!.Remove(buildingInstance);
            }

            // Deposit handlers are removed by reference, so removing a handler that was never
            // added has no effect.
            PCResourceDepositInstance deposit = buildingInstance.GetStructureInstance().GetResourceDepositInstance();
            deposit.EventResourceValueChanged -= OnDepositResourceSetValueChanged;
            deposit.EventDepositRemove -= OnDepositRemove;
            deposit.EventDepositEmpty -= OnDepositEmpty;

            _Depots!.Remove(deposit);

            if (withRefreshAndAutoDispose)
            {
                RefreshResources();
                RefreshResourceSet();
            }

            // Listeners are notified after the refresh, so they see the updated resource list.
            EventBuildingRemoved?.Invoke(this, buildingInstance);
            buildingInstance.OnRemovedFromDepositGroup(this);

            if (withRefreshAndAutoDispose)
            {
                // Disposal comes before the core event, so that event fires only after the group
                // is gone.
                if (!CheckHaveSomethingToScavengeNow() && AutoDispose)
                {
                    Dispose();
                    if (bySuccessfulScavengingFinish)
                    {
                        CoreEventScavengingSuccessfullyFinished.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// True when any selected building's deposit reports something to scavenge for this group;
        /// buildings without a deposit are skipped. With no selected buildings the result is false,
        /// which is what triggers auto-disposal.
        /// </summary>
        private bool CheckHaveSomethingToScavengeNow(bool ignoreReserved = true)
        {
            foreach (var building in _SelectedBuildings!)
            {
                PCResourceDepositInstance deposit = building.GetStructureInstance().GetResourceDepositInstance();
                if (!deposit)
                {
                    continue;
                }
                if (deposit.CheckHaveSomethingToScavengeNowInDepositGroup(this, ignoreReserved))
                {
                    return true;
                }
            }
            return false;
        }

        public void RemoveAllEmptyDeposits()
        {
            // Works on a copy, so _Depots can shrink during the pass, through the deposit removal
            // handlers, without breaking the loop.
            _Depots!.ToArray().ForEach(d => d.RemoveIfEmpty());
        }

        private void Clear()
        {
            // Deposit handlers are dropped first; RemoveBuilding below drops them again, which has
            // no further effect.
            foreach (PCResourceDepositInstance deposit in _Depots!)
            {
                deposit.EventResourceValueChanged -= OnDepositResourceSetValueChanged;
                deposit.EventDepositRemove -= OnDepositRemove;
                deposit.EventDepositEmpty -= OnDepositEmpty;
            }
            // Iterates a copy because RemoveBuilding removes from _SelectedBuildings. The refresh
            // and auto-dispose path it takes cannot dispose twice, since Dispose sets _WasDisposed
            // before calling Clear.
            foreach (PCBuildingInstance building in _SelectedBuildings!.ToArray())
            {
                RemoveBuilding(building, true, true);
            }
            _CoveredBuildings!.Clear();
        }

        /// <summary>
        /// Turns gathering of one resource on or off and rebinds every deposit holding it. An
        /// unknown resource triggers one rebuild of the list; if it is still absent, nothing
        /// happens. forceActivate reapplies the requested value even when it already matches.
        /// </summary>
        public void SetResourceGathering(PCResource resource, bool active, bool forceActivate = false)
        {
            var resourceData = _Resources.FirstOrDefault(a => a.Resource == resource);
            if (resourceData == null)
            {
                _Resources = SetResources(_Depots, _Resources);
                resourceData = _Resources.FirstOrDefault(a => a.Resource == resource);
            }
            if (resourceData == null)
            {
                return;
            }
            if (forceActivate || resourceData.Active != active)
            {
                resourceData.Active = active;
                if (active)
                {
                    RebindGatheringGroupForAllDepositInstances(resourceData);
                    EventResourceActivated?.Invoke(this, resource);
                }
                else
                {
                    EventResourceDeactivated?.Invoke(this, resource);
                    RebindGatheringGroupForAllDepositInstances(resourceData);
                    if (!CheckHaveSomethingToScavengeNow() && AutoDispose)
                    {
                        Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Averages monthly production over the active resources that show any production. For
        /// example, with two active resources at 100 and 0 per month and one selected building, the
        /// result is 100 / 1 = 100. The figure per resource is added once, and only when the
        /// group has a selected building.
        /// </summary>
        public float GetAvargeProductionCount()
        {
            float totalProduction = 0;
            int producedResourcesCount = 0;
            foreach (var resource in Resources)
            {
                if (resource.Active)
                {
                    bool hasInMachines = false;
                    foreach (var building in SelectedBuildings)
                    {
                        var production = BuildingManager.GetOverallResourceProductionPerMonth(resource.Resource.GetId());
                        totalProduction += production;
                        if (production != 0)
                        {
                            hasInMachines = true;
                        }
                        break;
                    }
                    if (hasInMachines)
                    {
                        producedResourcesCount++;
                    }
                }
            }
            if (producedResourcesCount <= 0)
            {
                return 0f;
            }
            else
            {
                return totalProduction / producedResourcesCount;
            }

        }

        /// <summary>
        /// Runs at most once. Teardown order: stop watching new buildings, release the logistic
        /// action, unhook structure disposal, unregister, notify listeners, empty the group,
        /// dispose the priority, then destroy this object.
        /// </summary>
        public void Dispose()
        {
            if (_WasDisposed)
            {
                return;
            }

            _WasDisposed = true;

            BuildingManager.GetState().EventBuildingInstanceCreated -= OnBuildingInstanceCreated;
            if (IsSelectable)
            {
                LogisticManager.GetState().DecreaseLogisticAction();
            }
            foreach (PCBuildingInstance building in SelectedBuildings!)
            {
                building.GetStructureInstance().WorldObjectDisposedListeners -= OnStructureDisposed;
            }
            GroupManager.UnregisterGroup(this);
            // Raised before Clear, so listeners still see the selected buildings and deposits.
            EventGroupDisposed?.Invoke(this);
            Clear();
            _LogisticPriority?.Dispose();
            // Destroys this Unity object, so later code has to check WasDisposed rather than touch
            // the group.
            DestroyImmediate(this);
        }

        /// <summary>
        /// Detaches itself first, then removes the building as disposed, with refresh and
        /// auto-dispose, and reports the removed deposit to listeners.
        /// </summary>
        private void OnStructureDisposed(PCWorldObject worldObject)
        {
            worldObject.WorldObjectDisposedListeners -= OnStructureDisposed;
            RemoveBuilding(((PCStructureInstance)worldObject).GetStructureContent() as PCBuildingInstance, true, true);
            EventDepositDisposed?.Invoke(this);
        }

        /// <summary>
        /// Both workforce handlers only signal that the counts changed; CurrentWorkersCount is
        /// recomputed by whoever reads it.
        /// </summary>
        private void OnCitizenAddedToWorkforce(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            EventCurrentWorkersCountChanged?.Invoke(this);
        }

        private void OnCitizenRemovedFromStructureWorkforce(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            EventCurrentWorkersCountChanged?.Invoke(this);
        }

        /// <summary>
        /// Raises the highlight event only when the value actually changes, so repeated calls with
        /// the same value are silent.
        /// </summary>
        public void SetHighlighted(bool active)
        {
            if (IsHighlighted != active)
            {
                IsHighlighted = active;
                EventHighlightChangedOfSelectedBuildingInDepositGroupRange?.Invoke(active);
            }
        }

        /// <summary>
        /// An emptied deposit leaves the group only for non-selectable groups that allow derelicts,
        /// the same combination telemetry reports as an emergency; other groups keep empty deposits
        /// until they are removed.
        /// </summary>
        private void OnDepositEmpty(PCResourceDepositInstance depositInstance)
        {
            if (!IsSelectable && IsDerelictsAllowed)
            {
                UnregisterDeposit(depositInstance);
            }
        }

        private void OnDepositRemove(PCResourceDepositInstance depositInstance)
        {
            UnregisterDeposit(depositInstance);
        }

        /// <summary>
        /// The building leaves the group only when its deposit is destroyed or empty, counted as a
        /// scavenging finish. Resources are then refreshed with auto-dispose, and the smaller group
        /// is tested again for merging with others.
        /// </summary>
        private void UnregisterDeposit(PCResourceDepositInstance depositInstance)
        {
            if (!depositInstance || depositInstance.IsEmpty())
            {
                depositInstance.GetStructureInstance().WorldObjectDisposedListeners -= OnStructureDisposed;
                RemoveBuilding(depositInstance.GetStructureInstance().GetStructureContent() as PCBuildingInstance, true, false, true);
            }

            RefreshResources(true);
            RefreshResourceSet();
            MergeGroupsAndTryGetParentGroup(out _);
        }

        /// <summary>
        /// With autoDispose set, every existing entry first raises its change event with a zero
        /// delta so listeners re-read amounts. The list is rebuilt, deposits are rebound, listeners
        /// are told, and the group may dispose if nothing is left.
        /// </summary>
        private void RefreshResources(bool autoDispose = false)
        {
            if (autoDispose && _Resources != null)
            {
                foreach (var resourceData in _Resources)
                {
                    resourceData.Refresh(resourceData.Resource);
                }
            }
            _Resources = SetResources(_Depots, _Resources);
            RefreshDepositInstancesPerResources();
            EventResourcesRecalculated?.Invoke();
            if (autoDispose && !CheckHaveSomethingToScavengeNow() && AutoDispose)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Clears the set and adds each deposit's collection in turn, passing 1.
        /// </summary>
        private void RefreshResourceSet()
        {
            _ResourceSet.ClearSet();
            foreach (PCResourceDepositInstance deposit in _Depots!)
            {
                _ResourceSet.AddFromAnother(deposit.ResourceDepositsCollection, 1);
            }
        }

        /// <summary>
        /// Applies every entry's Active flag to all deposits, so each deposit's gathering
        /// registration matches the list after a rebuild.
        /// </summary>
        private void RefreshDepositInstancesPerResources()
        {
            foreach (ResourceData resourceData in _Resources!)
            {
                RebindGatheringGroupForAllDepositInstances(resourceData);
            }
        }

        private void RebindGatheringGroupForAllDepositInstances(ResourceData resourceData)
        {
            foreach (PCResourceDepositInstance depositInstance in _Depots!)
            {
                RebindGatheringGroupForDepositInstance(depositInstance, resourceData);
            }
        }

        private void RebindGatheringGroupForDepositInstance(PCResourceDepositInstance depositInstance, ResourceData resourceData)
        {
            // Deposits that do not hold the resource are left untouched; for the rest, an active
            // resource registers this group and an inactive one unregisters it.
            if (depositInstance.ContainsResource(resourceData.Resource))
            {
                if (resourceData.Active)
                {
                    depositInstance.RegisterGatheringGroup(this, resourceData.Resource);
                }
                else
                {
                    depositInstance.UnregisterGatheringGroup(this, resourceData.Resource);
                }
            }
        }

        /// <summary>
        /// Updates resourceList in place and returns it. Example: the list holds Iron (inactive)
        /// and Wood, and the deposits now hold Iron and Stone. The result is Iron, still inactive,
        /// plus a new active Stone, while Wood is dropped. Replenishable deposits also contribute
        /// their replenishable resources, so those appear here.
        /// </summary>
        public static List<ResourceData> SetResources(IReadOnlyCollection<PCResourceDepositInstance>? deposits, List<ResourceData> resourceList)
        {
            HashSet<PCResource> allResourceInRangeSet = new();
            foreach (var deposit in deposits!)
            {
                allResourceInRangeSet.AddRange(deposit.ResourceDepositsCollection.ValueByResource.Keys);
                if (deposit.IsReplenishable)
                {
                    allResourceInRangeSet.AddRange(deposit.ReplenishController!.GetReplenishableResources());
                }
            }
            foreach (PCResource resource in allResourceInRangeSet)
            {
                if (resourceList.All(a => a.Resource != resource))
                {
                    // Each new entry keeps a reference to the deposit collection passed in, so its
                    // amounts follow that collection.
                    resourceList.Add(new ResourceData(resource, deposits!));
                }
            }
            // Walking backwards keeps removals from shifting entries that are yet to be checked.
            for (int i = resourceList.Count - 1; i >= 0; --i)
            {
                ResourceData data = resourceList[i];
                PCResource resFromData = data.Resource;
                // Entries whose total is exactly zero are dropped, while a total of -1 from
                // GetAmount stays in the list.
                if (allResourceInRangeSet.All(a => a != resFromData) || data.GetAmount() == 0)
                {
                    resourceList.Remove(data);
                }
            }

            return resourceList;
        }

        /// <summary>
        /// Finds the entry by resource name and forwards to the main overload with forceActivate
        /// left false.
        /// </summary>
        private void SetResourceGathering(string id, bool active)
        {
            ResourceData resourceData = _Resources!.FirstOrDefault(a => a.Resource.name == id);
            SetResourceGathering(resourceData.Resource, active);
        }

        private void LogResources()
        {
            foreach (ResourceData resourceData in Resources!)
            {
                // One line per entry in the form name: amount - active.
                Debug.Log(resourceData.Resource.name + ": " + resourceData.GetAmount() + " - " + resourceData.Active);
            }
        }

        private bool HaveActiveResources()
        {
            // True when at least one entry is active; an empty list gives false.
            return _Resources!.Any(data => data.Active);
        }

        /// <summary>
        /// The area between two corner tiles, widened by CircleRange on every side, used both to
        /// find structures and to test tiles.
        /// </summary>
        [Serializable]
        public class GridArea
        {
            [field: UnityEngine.SerializeField]
            public PCTerrainGridTile Tile1 { get; private set; }

            [field: UnityEngine.SerializeField]
            public PCTerrainGridTile Tile2 { get; private set; }

            [field: UnityEngine.SerializeField]
            public int CircleRange { get; private set; }

            public PCTerrainGridTile GetCenterTile()
            {
                // Integer midpoint of the two corners; corners at X 3 and 8 give X 5.
                return GridController.GetTile(
                    (Tile1.GlobalIndex_X + Tile2.GlobalIndex_X) / 2,
                    (Tile1.GlobalIndex_Y + Tile2.GlobalIndex_Y) / 2
                    );
            }

            public PCTerrainGridController GridController
            {
                // Read from PCTerrainGridController.Instance on each access, so the controller
                // passed to the constructor is not stored.
                get => PCTerrainGridController.Instance;
            }

            internal GridArea(PCTerrainGridTile tile1, PCTerrainGridTile tile2, int circleRange, PCTerrainGridController gridController)
            {
                Tile1 = tile1;
                Tile2 = tile2;
                CircleRange = circleRange;
            }

            public bool IsTileInRange(PCTerrainGridTile tile)
            {
                // The same widened bounds are computed in GetStructures. A CircleRange of 0 or
                // less makes this return false for any tile.
                int startX = Mathf.Min(Tile1.GlobalIndex_X, Tile2.GlobalIndex_X) - CircleRange;
                int endX = Mathf.Max(Tile1.GlobalIndex_X, Tile2.GlobalIndex_X) + CircleRange;
                int startY = Mathf.Min(Tile1.GlobalIndex_Y, Tile2.GlobalIndex_Y) - CircleRange;
                int endY = Mathf.Max(Tile1.GlobalIndex_Y, Tile2.GlobalIndex_Y) + CircleRange;
                return CircleRange > 0 && PCTerrainGridController.AreRectTilesInRectWithAdditionalRange
                     (tile, tile, startX, startY, endX, endY, CircleRange);
            }

            /// <summary>
            /// Scans the widened rectangle row by row and returns each structure once, calling
            /// LazyInitialization on first sight. With a positive CircleRange, a structure is kept
            /// only when its footprint passes the range test against the rectangle; with zero, any
            /// structure touching the rectangle counts.
            /// </summary>
            public ICollection<PCStructureInstance> GetStructures()
            {
                HashSet<PCStructureInstance> result = new();
                int startX = Mathf.Min(Tile1.GlobalIndex_X, Tile2.GlobalIndex_X) - CircleRange;
                int endX = Mathf.Max(Tile1.GlobalIndex_X, Tile2.GlobalIndex_X) + CircleRange;
                int startY = Mathf.Min(Tile1.GlobalIndex_Y, Tile2.GlobalIndex_Y) - CircleRange;
                int endY = Mathf.Max(Tile1.GlobalIndex_Y, Tile2.GlobalIndex_Y) + CircleRange;

                int areaWidth = endX - startX + 1;
                int areaHeight = endY - startY + 1;

                // Indexed [localX][localY]; a cell other than NoSkip holds the global X at which
                // scanning of that row should resume.
                int[][] tilesToSkip = new int[areaWidth][];
                const int NoSkip = int.MaxValue;

                for (int i = 0; i < areaWidth; i++)
                {
                    tilesToSkip[i] = new int[areaHeight];

                    tilesToSkip[i].Fill(NoSkip);
                }

                int localX = -1;
                int localY = -1;

                for (int y = startY; y <= endY; y++)
                {
                    localY++;
                    localX = -1;
                    for (int x = startX; x <= endX; x++)
                    {
                        localX++;

                        int skipTo = tilesToSkip[localX][localY];
                        if (skipTo != NoSkip)
                        {
                            // Jumps to the stored column: x is moved to one before skipTo, and the
                            // loop increment lands on skipTo. Example: skipTo 13 at x 11 gives
                            // delta 1, x becomes 12, and scanning resumes at 13. When delta is 0
                            // or less, only this tile is skipped.
                            int delta = skipTo - x - 1;
                            if (delta > 0)
                            {
                                x += delta;
                                localX += delta;
                            }
                            continue;
                        }

                        var tile = GridController.GetTile(x, y);
                        if (tile == null || tile.TryGetStructure(out var structure) == false)
                        {
                            continue;
                        }

                        if (CircleRange > 0 && PCTerrainGridController.AreRectTilesInRectWithAdditionalRange(structure.BottomLeftTile, structure.TopRightTile, startX, startY, endX, endY, CircleRange) == false)
                        {
                            continue;
                        }

                        // A structure met again through a later tile is not added twice, since
                        // result is a set.
                        bool added = result.Add(structure);

                        if (added)
                        {
                            structure.LazyInitialization();
                            // When the structure is met at a tile other than its top-right tile,
                            // later tiles are marked to jump past its right edge. These are the
                            // next tile in this row, when it is still inside the structure, and
                            // its left column in the rows above, up to
                            // its top edge. Both are clamped to the scan area.
                            if (structure.TopRightTile != tile)
                            {
                                // Example: startX 8, startY 3, a structure from (10,5) to (12,7)
                                // met at (10,5) with localY 2. localSkipX is 2 and localSkipY is
                                // 4. Cell [3][2] gets 13, so row 5 jumps from X 11 to 13, and
                                // cells [2][3] and [2][4] get 13, so rows 6 and 7 jump from X 10
                                // to 13.
                                int localSkipX = structure.BottomLeftTile.GlobalIndex_X - startX;
                                if (localSkipX < 0)
                                {
                                    localSkipX = 0;
                                }

                                int localSkipY = localY + (structure.TopRightTile.GlobalIndex_Y - y);
                                if (localSkipY > areaHeight - 1)
                                {
                                    localSkipY = areaHeight - 1;
                                }

                                if (localSkipX + 1 < areaWidth && structure.TopRightTile.GlobalIndex_X > startX + localSkipX)
                                {
                                    tilesToSkip[localSkipX + 1][localY] = structure.TopRightTile.GlobalIndex_X + 1;
                                }
                                for (int y1 = localY + 1; y1 <= localSkipY; y1++)
                                {
                                    tilesToSkip[localSkipX][y1] = structure.TopRightTile.GlobalIndex_X + 1;
                                }
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// One resource's total across the group's deposits, with a player-controlled Active flag
        /// and a change event that forwards value changes from each deposit's collection.
        /// </summary>
        [Serializable]
        public class ResourceData
        {
            [field: UnityEngine.SerializeField] public bool Active { get; internal set; }
            [field: UnityEngine.SerializeField] public PCResource Resource { get; }

            [field: UnityEngine.SerializeField]
            public event Action<PCResource> EventResourceInDepotsValueChanged;

            [UnityEngine.SerializeField]
            private IReadOnlyCollection<PCResourceDepositInstance> ResourceDepositInstances = new List<PCResourceDepositInstance>();

            internal ResourceData(PCResource resource, IReadOnlyCollection<PCResourceDepositInstance> newResourceDepositInstances)
            {
                Resource = resource;
                // New entries start active; only SetResourceGathering changes Active.
                Active = true;

                // In a new instance the stored collection is the fresh empty list, so the
                // unsubscribe branch finds nothing, every deposit passed in is subscribed, and the
                // given collection is then stored by reference.
                if (ReferenceEquals(ResourceDepositInstances, newResourceDepositInstances) == false)
                {
                    if (ResourceDepositInstances.Count > 0)
                    {
                        foreach (PCResourceDepositInstance resourceDepositInstance in ResourceDepositInstances)
                        {
                            if (resourceDepositInstance.SafeIsUnityNull() == false && newResourceDepositInstances.Contains(resourceDepositInstance) == false)
                            {
                                resourceDepositInstance.ResourceDepositsCollection.EventResourceValueChanged -= OnResourceValueChanged;
                            }
                        }
                    }

                    foreach (PCResourceDepositInstance resourceDepositInstance in newResourceDepositInstances)
                    {
                        if (ResourceDepositInstances.Contains(resourceDepositInstance) == false)
                        {
                            resourceDepositInstance.ResourceDepositsCollection.EventResourceValueChanged += OnResourceValueChanged;
                        }
                    }

                    ResourceDepositInstances = newResourceDepositInstances;
                }
            }

            /// <summary>
            /// Raises the change event with a zero delta so listeners re-read amounts without any
            /// change in the deposits.
            /// </summary>
            public void Refresh(PCResource resource)
            {
                OnResourceValueChanged(resource, 0);
            }

            private void OnResourceValueChanged(PCResource resource, int valueChange)
            {
                EventResourceInDepotsValueChanged?.Invoke(resource);
            }

            /// <summary>
            /// Sums this resource over the live deposits, skipping destroyed ones. Any negative
            /// value short-circuits to -1: deposits holding 30 and 20 give 50, while 30 and -1 give
            /// -1.
            /// </summary>
            public int GetAmount()
            {
                int result = 0;

                foreach (PCResourceDepositInstance resourceDepositInstance in ResourceDepositInstances)
                {
                    if (resourceDepositInstance.SafeIsUnityNull())
                    {
                        continue;
                    }

                    if (resourceDepositInstance.ResourceDepositsCollection.ValueByResource.TryGetValue(Resource, out int value))
                    {
                        if (value < 0)
                        {
                            return -1;
                        }

                        result += value;
                    }
                }

                return result;
            }

            /// <summary>
            /// As GetAmount, but skips deposits whose structure is Hidden; a deposit with no
            /// structure still counts.
            /// </summary>
            public int GetAmountVisibleOnly()
            {
                int result = 0;

                foreach (PCResourceDepositInstance resourceDepositInstance in ResourceDepositInstances)
                {
                    if (resourceDepositInstance.SafeIsUnityNull())
                    {
                        continue;
                    }

                    PCStructureInstance structureInstance = resourceDepositInstance.GetStructureInstance();
                    if (structureInstance && structureInstance.Visibility == PCWorldObjectVisibility.Hidden)
                    {
                        continue;
                    }

                    if (resourceDepositInstance.ResourceDepositsCollection.ValueByResource.TryGetValue(Resource, out int value))
                    {
                        if (value < 0)
                        {
                            return -1;
                        }

                        result += value;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Applies a single deposit change to the group's set and drops empty entries. If the set
        /// is then empty, the method returns before the auto-dispose check, so only a group with
        /// some resource left can dispose here.
        /// </summary>
        private void OnDepositResourceSetValueChanged(PCResource resource, int value)
        {
            _ResourceSet.AddResource(resource, value);
            _ResourceSet.RemoveAllEmpty(false);
            if (_ResourceSet.IsEmpty())
            {
                return;
            }
            if (!CheckHaveSomethingToScavengeNow() && AutoDispose)
            {
                Dispose();
            }
        }

        private void AddStructureStatesToGroup(PCStructureStatesManager manager)
        {
            foreach (var state in manager.CurrentStates!)
            {
                AddState(state);
            }
        }

        private void RemoveStructureStatesFromGroup(PCStructureStatesManager manager)
        {
            foreach (var state in manager.CurrentStates!)
            {
                RemoveState(state);
            }
        }

        /// <summary>
        /// A state is cleared from the group only when no selected building still has it;
        /// NoWarehouse and UnreachableArea map to their ForDepositGroup forms, as in AddState.
        /// </summary>
        private void RemoveState(PCStructureStateData.StructureState state)
        {
            if (!SelectedBuildings!.Any(b => b.GetStructureInstance().StatesManager.ContainsState(state)))
            {
                if (state == PCStructureStateData.StructureState.NoWarehouse)
                {
                    StatesManager.RemoveState(PCStructureStateData.StructureState.NoWarehouseForDepositGroup);
                }
                else if (state == PCStructureStateData.StructureState.UnreachableArea)
                {
                    StatesManager.RemoveState(PCStructureStateData.StructureState.UnreachableAreaForDepositGroup);
                }
                else
                {
                    StatesManager.RemoveState(state);
                }
            }
        }

        /// <summary>
        /// Building states are mirrored onto the group's own manager, with NoWarehouse and
        /// UnreachableArea stored as their group-level variants.
        /// </summary>
        private void AddState(PCStructureStateData.StructureState state)
        {
            if (state == PCStructureStateData.StructureState.NoWarehouse)
            {
                StatesManager.AddState(PCStructureStateData.StructureState.NoWarehouseForDepositGroup);
            }
            else if (state == PCStructureStateData.StructureState.UnreachableArea)
            {
                StatesManager.AddState(PCStructureStateData.StructureState.UnreachableAreaForDepositGroup);
            }
            else
            {
                StatesManager.AddState(state);
            }
        }

        /// <summary>
        /// Sends a "scavenge" telemetry event with the daytime, an emergency flag and the current
        /// tick; nothing is sent until the telemetry host is initialized.
        /// </summary>
        public void CallScavengeEventInTelemetry()
        {
            if (!TelemetryManager.HostIsInitialized)
            {
                return;
            }

            var eventBody = new
            {
                daytime = TelemetryManager.Telemetry_Daytime,
                emergency = !IsSelectable && IsDerelictsAllowed,
                gt = TimeManager.CurrentTick
            };

            TelemetryManager.TrySetEvent("scavenge", eventBody);
        }

        private void OnDepositBuildingStateAdded(PCStructureStatesManager manager, PCStructureStateData.StructureState state)
        {
            AddState(state);
        }

        private void OnDepositBuildingStateRemoved(PCStructureStatesManager manager, PCStructureStateData.StructureState state)
        {
            RemoveState(state);
        }

        /// <summary>
        /// Builds a new set from the current entries' amounts, whether active or not, so a -1 total
        /// is passed on unchanged.
        /// </summary>
        public PCResourceSet GetFullResourceSet()
        {
            PCResourceSet resourceSet = ResourceSetFactory.Create();
            foreach (var data in Resources)
            {
                resourceSet.AddResource(data.Resource, data.GetAmount());
            }
            return resourceSet;
        }

        /// <summary>
        /// Returns a copy of the group's states, or null when the manager is missing or has no
        /// states.
        /// </summary>
        public List<PCStructureStateData.StructureState>? GetCurrentStates()
        {
            if (StatesManager && !StatesManager.CurrentStates.IsNullOrEmpty())
            {
                return StatesManager.CurrentStates.ToList();
            }
            return default;
        }
    }
}
