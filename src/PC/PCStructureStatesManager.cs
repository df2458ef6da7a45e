/*
 * Tracks which states a structure currently has, each mapped to the tick it was first added, and
 * keeps per-tribe counts of citizen deaths by cause for notifications. AddState and RemoveState
 * update the state map. They route the visual refresh either to the shared state-group data or to
 * this object's own refresh events, then raise StateAdded or StateRemoved. While any state exists
 * the object is registered as a time client. Each tick compares the current states with the
 * previous tick's snapshot, raises the core alert when a new state other than EmptyDeposit
 * appears, and unregisters once no state is left. The remaining methods query the death counts or
 * pass logistic-receiver lookups to the request manager matching a constraint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Citizens.Needs;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    /// <summary>
    /// Until Initialize binds a structure, RelatedStructureInstance is null, so every add or remove
    /// takes the local visual-refresh path instead of the state-group path.
    /// </summary>
    public class PCStructureStatesManager : VMSerializableScriptableObject, ITimeClient
    {
        /// <summary>
        /// Raised after every add that actually inserts a state, whichever path handled the visual
        /// refresh; adding a state already present raises nothing.
        /// </summary>
        [field: SerializeField]
        public event Action<PCStructureStatesManager, PCStructureStateData.StructureState> StateAdded;
        [field: SerializeField]
        public event Action<PCStructureStatesManager, PCStructureStateData.StructureState> StateRemoved;

        /// <summary>
        /// Raised directly by AddState for structures not in group-status mode, and otherwise
        /// through InvokeStateAddedVisualRefreshEvent by whoever manages the group.
        /// </summary>
        public event Action<PCStructureStatesManager, PCStructureStateData.StructureState>
            NonSerializedStateAddedVisualRefreshEvent;

        public event Action<PCStructureStatesManager, PCStructureStateData.StructureState>
            NonSerializedStateRemovedVisualRefreshEvent;

        [Inject] private PCTimeManager TimeManager;
        [Inject] private PCStructureStatesDataManager StructureStatesDataManager;
        [Inject] private PCConstructionsRequestsManager ConstructionsRequestsManager;
        [Inject] private PCScavengeRequestsManager ScavengeRequestsManager;
        [Inject] private PCExploreRequestsManager ExploreRequestsManager;
        [Inject] private PC.Logistics.IResourceRequestManager ResourceRequestManager;
        [Inject] private PCEventRequestsManager EventRequestsManager;
        /// <summary>
        /// Fired at most once per tick from CheckForNewStates, however many new states appeared in
        /// that tick.
        /// </summary>
        [Inject(Id = "CoreEventNewNegativeStructureStateAppeared")] private VMEventVoid CoreEventNewNegativeStructureStateAppeared;

        /// <summary>
        /// Mirrors whether RegisterClient has been called, so registration and unregistration each
        /// happen only once per transition between having states and having none.
        /// </summary>
        [SerializeField]
        private bool IsRegisteredToTimeManager;

        /// <summary>
        /// Maps each current state to TimeManager.CurrentTick at the moment it was first added;
        /// re-adding a present state keeps the original tick.
        /// </summary>
        [SerializeField]
        private Dictionary<PCStructureStateData.StructureState, int> _CurrentStates =
            new Dictionary<PCStructureStateData.StructureState, int>();

        /// <summary>
        /// Copy of the state set as it was at the previous tick, used to spot newly appeared
        /// states; emptied when no state is left.
        /// </summary>
        [SerializeField] private List<PCStructureStateData.StructureState> PreviousStates =
            new List<PCStructureStateData.StructureState>();

        [JsonProperty(PropertyName = "SI")]
        [SerializeField]
        public PCStructureInstance RelatedStructureInstance;

        /// <summary>
        /// Per tribe, the number of deaths recorded for each cause status; filled by
        /// AddDeathCaseInTribeForNotification and emptied when the DeadCitizen state is removed.
        /// </summary>
        [SerializeField]
        private Dictionary<PCCitizenTribe, Dictionary<PCCitizenStatusInstance, int>>
            TribeToDeathCasesForNotification =
                new Dictionary<PCCitizenTribe, Dictionary<PCCitizenStatusInstance, int>>();

        /// <summary>
        /// Per tribe, the tick of the last change to that tribe's death counts, written on every
        /// recorded death and on every reset.
        /// </summary>
        [SerializeField] private Dictionary<PCCitizenTribe, int>
            TribeToLastDeathCasesUpdateTickStamp = new Dictionary<PCCitizenTribe, int>();

        /// <summary>
        /// Hands out the live nested dictionaries, so changes made by callers alter the stored
        /// counts.
        /// </summary>
        public Dictionary<PCCitizenTribe, Dictionary<PCCitizenStatusInstance, int>>
            GetTribeToDeathCasesForNotification => TribeToDeathCasesForNotification;

        /// <summary>
        /// Live view of the map's keys, so its contents follow later AddState and RemoveState
        /// calls.
        /// </summary>
        public IReadOnlyCollection<PCStructureStateData.StructureState> CurrentStates => _CurrentStates.Keys;

        public IReadOnlyDictionary<PCStructureStateData.StructureState, int> CurrentStatesWithTickStamp =>
            _CurrentStates;

        public PCStructureStatesManager Initialize(PCStructureInstance structureInstance)
        {
            RelatedStructureInstance = structureInstance;
            return this;
        }

        /// <summary>
        /// Registers with the time manager when the first state appears and unregisters when none
        /// remain. AddState and the empty-map branch of the tick call it, but RemoveState does not.
        /// After the last state is removed, the object therefore stays registered until the next
        /// tick sees the empty map.
        /// </summary>
        private void UpdateShouldBeRegisteredToTimeManager()
        {
            if (HasAnyState())
            {
                if (!IsRegisteredToTimeManager)
                {
                    TimeManager.RegisterClient(this, 1);
                    IsRegisteredToTimeManager = true;
                }
            }
            else if (IsRegisteredToTimeManager)
            {
                TimeManager.UnregisterClient(this);
                IsRegisteredToTimeManager = false;
            }
        }

        public override void OnDestroy()
        {
            // Unregistration runs only when the game controller allows OnDestroy work; the base
            // OnDestroy call runs in every case.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (IsRegisteredToTimeManager)
                {
                    TimeManager.UnregisterClient(this);
                    IsRegisteredToTimeManager = false;
                }
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Ticks only arrive while registered, which starts with the first added state.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            CheckForNewStates();
        }

        private void CheckForNewStates()
        {
            if (_CurrentStates.Count > 0)
            {
                // This is the live key view, not a copy; the AddRange below copies its contents so
                // PreviousStates stays fixed until the next tick.
                var CurrentStatesNow = CurrentStates;
                // Example: previous {NoSupply}, current {NoSupply, FullHeap}; FullHeap is new, so
                // the alert fires once and the snapshot becomes {NoSupply, FullHeap}.
                if (IsThereAnyNewNegativeState(CurrentStatesNow))
                {
                    CoreEventNewNegativeStructureStateAppeared.Invoke();
                }

                PreviousStates.Clear();
                PreviousStates.AddRange(CurrentStatesNow);
            }
            else
            {
                // With no states left, clearing the snapshot makes any state added later count as
                // new, and the time-client registration is dropped.
                PreviousStates.Clear();
                UpdateShouldBeRegisteredToTimeManager();
            }
        }

        /// <summary>
        /// Returns true at the first current state that is missing from PreviousStates, skipping
        /// EmptyDeposit so it never triggers the alert. Example: previous {NoSupply} and current
        /// {NoSupply, EmptyDeposit} returns false.
        /// </summary>
        private bool IsThereAnyNewNegativeState(IReadOnlyCollection<PCStructureStateData.StructureState> currentStates)
        {
            foreach (var currentState in currentStates)
            {
                if (currentState == PCStructureStateData.StructureState.EmptyDeposit)
                {
                    continue;
                }
                
                if (!PreviousStates.Contains(currentState))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds the state once and stamps it with the current tick. Group-status structures pass
        /// the state to the shared state-group data with neighbour grouping, which then raises the
        /// visual refresh; other structures raise it here. StateAdded follows on both paths, then
        /// time-client registration is ensured.
        /// </summary>
        public void AddState(PCStructureStateData.StructureState stateToAdd)
        {
            if (!_CurrentStates.ContainsKey(stateToAdd))
            {
                _CurrentStates.Add(stateToAdd, TimeManager.CurrentTick);

                //If structure is group status structure(structure can be only in either state or states group). Structure state event is invoked in StructureStateManager
                if (RelatedStructureInstance && RelatedStructureInstance.IsGroupStatusStructure())
                {
                     StructureStatesDataManager.GetState().AddStructureToStateGroup(
                        RelatedStructureInstance,
                        stateToAdd,
                        PCStructureStateGroup.EGroupingMethod.Neighbor);
                }
                else
                {
                    InvokeStateAddedVisualRefreshEvent(stateToAdd);
                }

                StateAdded?.Invoke(this, stateToAdd);
                UpdateShouldBeRegisteredToTimeManager();
            }
        }

        /// <summary>
        /// Removing DeadCitizen empties every tribe's death counts even when that state is not
        /// present. The rest mirrors AddState: an absent state raises nothing, and a removal goes
        /// either to the state-group data or to the local refresh event before StateRemoved is
        /// raised.
        /// </summary>
        public void RemoveState(PCStructureStateData.StructureState stateToRemove)
        {
            if (stateToRemove == PCStructureStateData.StructureState.DeadCitizen)
            {
                ResetDeathCasesInAllTribesForNotification();
            }

            if (_CurrentStates.Remove(stateToRemove))
            {
                //If structure is group status structure (structure can be only in either state or states group). Structure state event is invoked in StructureStateManager
                if (RelatedStructureInstance && RelatedStructureInstance.IsGroupStatusStructure())
                {
                    StructureStatesDataManager.GetState().RemoveStructureFromStateGroup(
                        RelatedStructureInstance,
                        stateToRemove,
                        PCStructureStateGroup.EGroupingMethod.Neighbor);
                }
                else
                {
                    InvokeStateRemovedVisualRefreshEvent(stateToRemove);
                }

                StateRemoved?.Invoke(this, stateToRemove);
            }
        }

        //Event caller from StructureStateManager in case any state was added. Manager does checks of structure neighbors and add state or add structure to state group and wants to inform listeners that state was added
        public void InvokeStateAddedVisualRefreshEvent(PCStructureStateData.StructureState stateToRemove)
        {
            // Raises only the refresh event; the state map and StateAdded are left untouched.
            NonSerializedStateAddedVisualRefreshEvent?.Invoke(this, stateToRemove);
        }

        //Event caller from StructureStateManager in case any state was removed. Manager does checks of structure neighbors and remove state or remove structure from state group and wants to inform listeners that state was removed
        public void InvokeStateRemovedVisualRefreshEvent(PCStructureStateData.StructureState stateToRemove)
        {
            // Raises only the refresh event; the state map and StateRemoved are left untouched.
            NonSerializedStateRemovedVisualRefreshEvent?.Invoke(this, stateToRemove);
        }

        public bool ContainsState(PCStructureStateData.StructureState state)
        {
            return _CurrentStates.ContainsKey(state);
        }

        public bool HasAnyState()
        {
            // True as soon as the map holds at least one state.
            return !_CurrentStates.IsNullOrEmpty();
        }

        /// <summary>
        /// Sums every cause for one tribe; returns 0 when the tribe has no entry or its counts were
        /// cleared.
        /// </summary>
        public int GetDeathCasesInTribeForNotification(PCCitizenTribe tribe)
        {
            TribeToDeathCasesForNotification.TryGetValue(tribe,
                out Dictionary<PCCitizenStatusInstance, int> deathCasesForTribeCount);
            return deathCasesForTribeCount == null ? 0 : deathCasesForTribeCount.Sum(c => c.Value);
        }

        /// <summary>
        /// Tribes without an entry add nothing, and a tribe listed twice is counted twice.
        /// </summary>
        public int GetDeathCasesInTribesForNotification(IReadOnlyList<PCCitizenTribe> tribes)
        {
            int deathCount = 0;
            int tribesCount = tribes.Count;
            for (int i = 0; i < tribesCount; i++)
            {
                PCCitizenTribe tribe = tribes[i];

                if (TribeToDeathCasesForNotification.TryGetValue(tribe,
                    out Dictionary<PCCitizenStatusInstance, int> tribeDeathsCount))
                {
                    deathCount += tribeDeathsCount.Sum(c => c.Value);
                }
            }

            return deathCount;
        }

        /// <summary>
        /// Visits every recorded tribe and adds its deaths whose cause belongs to the given
        /// category.
        /// </summary>
        public int GetDeathCasesInAllTribesOnlyByCauseCategoryForNotification(PCCitizenStatusCategoryAsset causeCategory)
        {
            int deathCount = 0;
            foreach (var deaths in TribeToDeathCasesForNotification)
            {
                deathCount += GetDeathCasesInTribeOnlyByCauseCategoryForNotification(deaths.Key, causeCategory);
            }

            return deathCount;
        }

        /// <summary>
        /// Visits every recorded tribe and adds its count for exactly this cause instance.
        /// </summary>
        public int GetDeathCasesInAllTribesOnlyByCauseForNotification(PCCitizenStatusInstance causeStatusInstance)
        {
            int deathCount = 0;
            foreach (var deaths in TribeToDeathCasesForNotification)
            {
                deathCount += GetDeathCasesInTribeOnlyByCauseForNotification(deaths.Key, causeStatusInstance);
            }

            return deathCount;
        }

        public int GetDeathCasesInTribeOnlyByCauseForNotification(PCCitizenTribe tribe, string causeStatusInstance)
        {
            // Matches causes by comparing GetId() with the given string, so different cause
            // instances sharing an id are summed; returns 0 when the tribe has no entry.
            return GetAllDeathCasesesInTribeForNotification(tribe)?.Where(c => c.Key.GetId() == causeStatusInstance).Sum(c => c.Value) ?? 0;
        }

        public int GetDeathCasesInTribeOnlyByCauseForNotification(PCCitizenTribe tribe,
            PCCitizenStatusInstance causeStatusInstance)
        {
            int deathCount = 0;

            // TryGetValue leaves deathCount at 0 when either the tribe or the cause is missing.
            if (TribeToDeathCasesForNotification.TryGetValue(tribe,
                out Dictionary<PCCitizenStatusInstance, int> tribeDeathsCount))
            {
                tribeDeathsCount.TryGetValue(causeStatusInstance, out deathCount);
            }

            return deathCount;
        }

        public int GetDeathCasesInTribeOnlyByCauseCategoryForNotification(PCCitizenTribe tribe,
            PCCitizenStatusCategoryAsset causeCategory)
        {
            int deathCount = 0;
            if (TribeToDeathCasesForNotification.TryGetValue(tribe,
                out Dictionary<PCCitizenStatusInstance, int> deathsCountByCauses))
            {
                foreach (var deathsWithSameCauseInstance in deathsCountByCauses)
                {
                    // Only deaths whose cause's CategoryAsset equals the requested category are
                    // counted.
                    if (deathsWithSameCauseInstance.Key.CategoryAsset == causeCategory)
                    {
                        deathCount += deathsWithSameCauseInstance.Value;
                    }
                }
            }

            return deathCount;
        }

        /// <summary>
        /// Returns the stored dictionary itself or null for a tribe never recorded; after a reset
        /// the tribe maps to an empty dictionary instead of null.
        /// </summary>
        public Dictionary<PCCitizenStatusInstance, int> GetAllDeathCasesesInTribeForNotification(PCCitizenTribe tribe)
        {
            if (TribeToDeathCasesForNotification.TryGetValue(tribe,
                out Dictionary<PCCitizenStatusInstance, int> deathCasesForTribeCount))
            {
                return deathCasesForTribeCount;
            }

            return null;
        }

        /// <summary>
        /// Builds a new dictionary that sums each cause across tribes. Example: tribe A {x:2} and
        /// tribe B {x:1, y:3} give {x:3, y:3}.
        /// </summary>
        public Dictionary<PCCitizenStatusInstance, int> GetAllDeathCasesesInAllTribesForNotification()
        {
            var deathCauses = new Dictionary<PCCitizenStatusInstance, int>();
            foreach (var tribeDeaths in TribeToDeathCasesForNotification)
            {
                foreach (var deathCauseCount in tribeDeaths.Value)
                {
                    if (!deathCauses.ContainsKey(deathCauseCount.Key))
                    {
                        deathCauses.Add(deathCauseCount.Key, deathCauseCount.Value);
                    }
                    else
                    {
                        deathCauses[deathCauseCount.Key] += deathCauseCount.Value;
                    }
                }
            }

            return deathCauses;
        }

        /// <summary>
        /// Returns the largest stamp over all tribes, starting from 0, so it returns 0 when nothing
        /// was ever recorded.
        /// </summary>
        public int GetLastDeathCaseUpdateTickStamp()
        {
            int freshestTickStamp = 0;
            foreach (var tribeAndTickStamp in TribeToLastDeathCasesUpdateTickStamp)
            {
                if (tribeAndTickStamp.Value > freshestTickStamp)
                {
                    freshestTickStamp = tribeAndTickStamp.Value;
                }
            }

            return freshestTickStamp;
        }

        public int GetLastDeathCaseInTribeUpdateTickStamp(PCCitizenTribe tribe)
        {
            // Leaves 0 for a tribe never stamped.
            TribeToLastDeathCasesUpdateTickStamp.TryGetValue(tribe, out int tickStamp);
            return tickStamp;
        }

        /// <summary>
        /// Adds one death for the tribe under the cause, creating the tribe's dictionary or the
        /// cause entry when missing, then stamps the tribe with the current tick. A null cause
        /// records nothing and leaves the stamp unchanged.
        /// </summary>
        public void AddDeathCaseInTribeForNotification(PCCitizenTribe tribe,
            PCCitizenStatusInstance causeStatusInstance = null)
        {
            if (causeStatusInstance != null)
            {
                //1 Set tribe death
                if (TribeToDeathCasesForNotification.TryGetValue(tribe,
                    out Dictionary<PCCitizenStatusInstance, int> tribeDeathCases)) //Has dictionary
                {
                    if (TribeToDeathCasesForNotification[tribe].ContainsKey(
                        causeStatusInstance)) //Dictionary has cause status s
                    {
                        TribeToDeathCasesForNotification[tribe][causeStatusInstance] += 1;
                    }
                    else //Dictionary does not have cause status
                    {
                        TribeToDeathCasesForNotification[tribe].Add(causeStatusInstance, 1);
                    }
                }
                else //Does not even has dictionary -> create and add with one death
                {
                    var causesDictionary = new Dictionary<PCCitizenStatusInstance, int>
                    {
                        { causeStatusInstance, 1 }
                    };
                    TribeToDeathCasesForNotification.Add(tribe, causesDictionary);
                }

                UpdateDeathCasesInTribeTickStamp(tribe);
            }
        }

        /// <summary>
        /// Clears each inner dictionary instead of removing tribe keys, so the outer dictionary is
        /// not modified while it is being enumerated, and restamps every tribe with the current
        /// tick.
        /// </summary>
        private void ResetDeathCasesInAllTribesForNotification()
        {
            foreach (var tribeAndTribeDeaths in TribeToDeathCasesForNotification)
            {
                TribeToDeathCasesForNotification[tribeAndTribeDeaths.Key].Clear();
                UpdateDeathCasesInTribeTickStamp(tribeAndTribeDeaths.Key);
            }
        }

        private void ResetDeathCasesInTribeForNotification(PCCitizenTribe tribe)
        {
            // Tribes without counts are still stamped below.
            if (TribeToDeathCasesForNotification.ContainsKey(tribe))
            {
                TribeToDeathCasesForNotification[tribe].Clear();
            }

            UpdateDeathCasesInTribeTickStamp(tribe);
        }

        /// <summary>
        /// Adds or overwrites the tribe's stamp with the current tick.
        /// </summary>
        private void UpdateDeathCasesInTribeTickStamp(PCCitizenTribe tribe)
        {
            if (!TribeToLastDeathCasesUpdateTickStamp.ContainsKey(tribe))
            {
                TribeToLastDeathCasesUpdateTickStamp.Add(tribe, TimeManager.CurrentTick);
            }
            else
            {
                TribeToLastDeathCasesUpdateTickStamp[tribe] = TimeManager.CurrentTick;
            }
        }

        /// <summary>
        /// True when a closest receiver exists for the constraint at the structure's logistic
        /// point. SafeIsUnityNull also treats destroyed Unity objects as missing, and
        /// forceCheckReachability stays at its default of false.
        /// </summary>
        public bool HasClosestLogisticRequestReceiverEvenWithoutWorkers(PC.Logistics.ERequestConstrain constrain,
            PCStructureInstance structureInstance, bool ignoreWorkersCount)
        {
            return !GetClosestLogisticRequestReceiver(constrain, structureInstance.LogisticPoint, ignoreWorkersCount)
                .SafeIsUnityNull();
        }

        /// <summary>
        /// Picks, by constraint, the request manager whose receivers are listed by distance from
        /// the point's tile. Only Builder honours forceCheckReachability, skipping reachability
        /// unless it is forced; the other constraints always ask for the reachability check.
        /// Constraint values without a case return null.
        /// </summary>
        public List<PC.Logistics.PCLogisticRequestReceiver> GetOrderedByDistanceLogisticRequestReceiver(
            PC.Logistics.ERequestConstrain constrain,
            PC.Logistics.PCLogisticPoint logisticPoint, bool ignoreWorkersCount, bool forceCheckReachability = false)
        {
            List<PC.Logistics.PCLogisticRequestReceiver> foundReceivers = null;

            switch (constrain)
            {
                case Logistics.ERequestConstrain.Builder:

                    foundReceivers = ConstructionsRequestsManager.GetOrderedByDistanceAvailableReceiversForTile(
                        logisticPoint.Tile,
                        false,
                        ignoreWorkersCount: ignoreWorkersCount,
                        requestConstrainFilter: Logistics.ERequestConstrain.Builder,
                        additionalReceiverCheck: null,
                        ignoreCheckReachability: !forceCheckReachability,
                        allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Porter:
                    // Casting the injected interface to PCResourceRequestManager throws
                    // InvalidCastException if another implementation is bound. Porter is also the
                    // only case passing true as the second argument.
                    foundReceivers = ((PC.Logistics.PCResourceRequestManager)ResourceRequestManager)
                        .GetOrderedByDistanceAvailableReceiversForTile(
                            logisticPoint.Tile,
                            true,
                            ignoreWorkersCount: ignoreWorkersCount,
                            requestConstrainFilter: Logistics.ERequestConstrain.Porter,
                            additionalReceiverCheck: null,
                            ignoreCheckReachability: false,
                            allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Scavenger:
                    foundReceivers =
                        ScavengeRequestsManager.GetOrderedByDistanceAvailableReceiversForTile(logisticPoint.Tile, false,
                            ignoreWorkersCount: ignoreWorkersCount, requestConstrainFilter: Logistics.ERequestConstrain.Scavenger,
                            additionalReceiverCheck: null,
                            ignoreCheckReachability: false, allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Explorer:
                    foundReceivers =
                        ExploreRequestsManager.GetOrderedByDistanceAvailableReceiversForTile(logisticPoint.Tile, false,
                            ignoreWorkersCount: ignoreWorkersCount, requestConstrainFilter: Logistics.ERequestConstrain.Explorer,
                            additionalReceiverCheck: null,
                            ignoreCheckReachability: false, allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Event:
                    foundReceivers = EventRequestsManager.GetOrderedByDistanceAvailableReceiversForTile(
                        logisticPoint.Tile, false,
                        ignoreWorkersCount: ignoreWorkersCount, requestConstrainFilter: Logistics.ERequestConstrain.Event,
                        additionalReceiverCheck: null,
                        ignoreCheckReachability: false, allowReceiversWithDedicatedProviders: true);
                    break;
            }

            return foundReceivers;
        }

        /// <summary>
        /// Uses the same per-constraint choice of manager as the ordered lookup but returns a
        /// single closest receiver for the logistic point. Constraint values without a case return
        /// null.
        /// </summary>
        public PC.Logistics.PCLogisticRequestReceiver GetClosestLogisticRequestReceiver(
            PC.Logistics.ERequestConstrain constrain,
            PC.Logistics.PCLogisticPoint logisticPoint, bool ignoreWorkersCount, bool forceCheckReachability = false)
        {
            PC.Logistics.PCLogisticRequestReceiver
                foundReceiver = null;
            switch (constrain)
            {
                case Logistics.ERequestConstrain.Builder:
                    foundReceiver = ConstructionsRequestsManager.GetClosestReceiverForLogisticPoint(logisticPoint,
                        false, ignoreWorkersCount: ignoreWorkersCount, requestConstrainFilter: Logistics.ERequestConstrain.Builder,
                        additionalReceiverCheck: null,
                        ignoreCheckReachability: !forceCheckReachability,
                        allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Porter:
                    foundReceiver = ((PC.Logistics.PCResourceRequestManager)ResourceRequestManager)
                        .GetClosestReceiverForLogisticPoint(logisticPoint, true,
                            ignoreWorkersCount: ignoreWorkersCount,
                            requestConstrainFilter: Logistics.ERequestConstrain.Porter, additionalReceiverCheck: null,
                            ignoreCheckReachability: false,
                            allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Scavenger:
                    foundReceiver =
                        ScavengeRequestsManager.GetClosestReceiverForLogisticPoint(logisticPoint, false,
                            ignoreWorkersCount: ignoreWorkersCount,
                            requestConstrainFilter: Logistics.ERequestConstrain.Scavenger, additionalReceiverCheck: null,
                            ignoreCheckReachability: false,
                            allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Explorer:
                    foundReceiver =
                        ExploreRequestsManager.GetClosestReceiverForLogisticPoint(logisticPoint, false,
                            ignoreWorkersCount: ignoreWorkersCount,
                            requestConstrainFilter: Logistics.ERequestConstrain.Explorer, additionalReceiverCheck: null,
                            ignoreCheckReachability: false,
                            allowReceiversWithDedicatedProviders: true);
                    break;
                case Logistics.ERequestConstrain.Event:
                    foundReceiver =
                        EventRequestsManager.GetClosestReceiverForLogisticPoint(logisticPoint, false,
                            ignoreWorkersCount: ignoreWorkersCount,
                            requestConstrainFilter: Logistics.ERequestConstrain.Event, additionalReceiverCheck: null,
                            ignoreCheckReachability: false,
                            allowReceiversWithDedicatedProviders: true);
                    break;
            }

            return foundReceiver;
        }

        /// <summary>
        /// True for NoWorkforce, FullHeap, NoSupply and EmptyDeposit and false for every other
        /// state; it ignores this object's current states.
        /// </summary>
        public bool IsIdleBuildingState(PCStructureStateData.StructureState state)
        {
            switch (state)
            {
                case PCStructureStateData.StructureState.NoWorkforce:
                case PCStructureStateData.StructureState.FullHeap:
                case PCStructureStateData.StructureState.NoSupply:
                case PCStructureStateData.StructureState.EmptyDeposit:
                    return true;
            }

            return false;
        }

        public bool IsStructureInGroupAndNotMain()
        {
            // Passes this manager's structure to the shared state-group data for the check.
            return StructureStatesDataManager.GetState().IsStructureInGroupAndNotMain(RelatedStructureInstance);
        }
    };
}
