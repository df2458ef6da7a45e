/*
 * Turns game events into requests to recheck trait conditions by type. Each event handler adds the
 * condition types it can affect to a pending set. The set is flushed through ConditionCheckEvent
 * on every time tick and whenever time stops. Initialize must run after injection, because it
 * registers with the time manager and subscribes to events on the injected managers and on each
 * existing tribe. OnDestroy removes those subscriptions and drops every listener of
 * ConditionCheckEvent.
 */
using System;
using System.Collections.Generic;
using PC.Buildings;
using PC.Citizens;
using PC.Conditions;
using PC.GameEvents;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Traits
{
    public class PCTraitConditionsManager : VMSerializableScriptableObject, ITimeClient
    {
        [Inject] private PCConditionManager ConditionManager;
        [Inject] public PCGameEventsManager GameEventsManager;
        [Inject] public PCCitizenManager CitizenManager;
        [Inject] private PCCitizenTribeRelationManager CitizenTribeRelationManager;
        [Inject] private PCBuildingManager BuildingManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] public PCTimeManager TimeManager;
        [Inject] public PCBuildingModesManager BuildingModesManager;
        [Inject] private PCClusterManager ClusterManager;

        /// <summary>
        /// Pending condition types. Because this is a set, several events of the same kind between
        /// two flushes produce one entry per type.
        /// </summary>
        [SerializeField] private HashSet<Type> RequestedConditionTypes = new();

        /// <summary>
        /// Listeners receive a copy of the pending types, not the set itself.
        /// </summary>
        [field: SerializeField] public event Action<HashSet<Type>> ConditionCheckEvent;

        public void Initialize()
        {
            // Registers this object with the time manager (argument 3) so OnTick is called, then
            // subscribes to the events that feed RequestedConditionTypes.
            TimeManager.RegisterClient(this, 3);
            AddCallbacks();
        }

        /// <summary>
        /// The tick frequency is not used; every tick flushes whatever is pending.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            CheckRequestedConditions();
        }

        /// <summary>
        /// Flushes pending types when time stops, in addition to ticks.
        /// </summary>
        private void OnTimeStopped()
        {
            CheckRequestedConditions();
        }

        private void CheckRequestedConditions()
        {
            // No event is raised when nothing is pending.
            if (RequestedConditionTypes.Count <= 0) return;

            // The types are copied and the set is cleared before listeners are invoked. Any type a
            // listener requests during the call lands in the emptied set and waits for the next
            // flush, instead of changing the set being handed out.
            var conditionTypes = new HashSet<Type>(RequestedConditionTypes);
            RequestedConditionTypes.Clear();

            ConditionCheckEvent?.Invoke(conditionTypes);
        }

        /// <summary>
        /// Only queues the types; nothing is checked until the next flush.
        /// </summary>
        private void RequestTraitActivationWithConditionType(params Type[] conditionTypes)
        {
            foreach (var conditionType in conditionTypes)
            {
                RequestedConditionTypes.Add(conditionType);
            }
        }

        /// <summary>
        /// The handlers below ignore their arguments and only choose which condition types to
        /// queue. For example, any resource change queues PCConditionCityHasResource, whatever
        /// resource changed.
        /// </summary>
        private void OnResourceAmountChanged(PCResource resource)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasResource));
        }

        private void OnBuildingInstanceCreated(PCBuildingInstance buildingInstance)
        {
            // This handler also serves cluster building additions, and deconstruction commands
            // queue the same two types. Building creation, cluster addition and deconstruction all
            // recheck city and cluster building conditions.
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasBuilding),
                typeof(PCConditionClusterHasBuilding));
        }

        private void OnBuildingDeconstructionCommandCreatedOrDisposed(PCDeconstructionCommand deconstructionCommand)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasBuilding),
                typeof(PCConditionClusterHasBuilding));
        }

        private void OnGameEventActivated(PCGameEventInstance eventInstance)
        {
            // Game event comment activation and flag changes both queue the city, tribe and leader
            // flag conditions.
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasFlag),
                typeof(PCConditionTribeHasFlag),
                typeof(PCConditionLeaderHasFlag));
        }

        private void OnTargetFlagChanged(object target, string flag)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasFlag),
                typeof(PCConditionTribeHasFlag),
                typeof(PCConditionLeaderHasFlag));
        }

        private void OnTribeSkillChanged(PCCitizenTribe tribe)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionTribeHasSkill));
        }

        private void OnTribeRelationChanged()
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionTribeHasRelation));
        }

        private void OnTribeCitizenStatusChanged(PCCitizenTribe tribe)
        {
            // A citizen status change queues four status condition types and then, in a second
            // call, the tribe need condition. A tribe-level status change queues only the first
            // two.
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasStatus),
                typeof(PCConditionTribeHasStatus),
                typeof(PCConditionClusterHasStatusPercentage), typeof(PCConditionTribeHasStatusPercentage));
            RequestTraitActivationWithConditionType(typeof(PCConditionTribeHasNeed));
        }

        private void OnTribeStatusChanged(PCCitizenTribe tribe)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasStatus),
                typeof(PCConditionTribeHasStatus));
        }

        private void OnTribeActivationChanged(PCCitizenTribe tribe)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasTribes));
            // Tribe activation also queues the type of every condition registered under the Tribe
            // target.
            RequestInstantCommentActivationByTribeConditions();
        }

        private void OnTribeCitizensChanged(PCCitizenTribe tribe)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasCitizens),
                typeof(PCConditionTribeHasCitizens));
            RequestTraitActivationWithConditionType(typeof(PCConditionTribeHasNeed));
        }

        private void OnModeActivityChangedInCommunity(PCBuildingModeInstance mode, bool activate)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasBuildingWithActiveMode));
        }

        private void OnModeActivityChangedInBuilding(PCBuildingModeInstance mode, PCBuildingInstance a)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionClusterHasPopulationShelteredWithElectricity));
        }

        private void OnTribeUnrestChanged(PCCitizenTribe tribe, int a)
        {
            RequestTraitActivationWithConditionType(typeof(PCConditionCityHasUnrest), typeof(PCConditionCityHasAverageUnrest));
        }

        private void RequestInstantCommentActivationByTribeConditions()
        {
            // If the condition manager has no Tribe entry, nothing is added. Otherwise each
            // condition's runtime type is queued directly, and duplicates merge in the set.
            if (ConditionManager.ReadOnlyConditions.TryGetValue(
                    PCCondition.ETarget.Tribe, out var instantTribeConditions))
            {
                foreach (var condition in instantTribeConditions.Values)
                {
                    RequestedConditionTypes.Add(condition.GetType());
                }
            }
        }

        private void AddCallbacks()
        {
            TimeManager.GetState().EventTimeStopped += OnTimeStopped;

            // Subscriptions on GameEventsManager are guarded by Unity's null check; the other
            // injected managers are used without one.
            if (GameEventsManager)
            {
                GameEventsManager.GetState().FlagsController.EventFlagChanged += OnTargetFlagChanged;
            }
            CitizenTribeRelationManager.EventRelationsChanged += OnTribeRelationChanged;
            CitizenManager.GetState().EventTribeUnrestChanged += OnTribeUnrestChanged;
            CitizenManager.GetState().EventCitizenStatusChanged += OnTribeCitizenStatusChanged;
            CitizenManager.GetState().EventTribeStatusChanged += OnTribeStatusChanged;
            CitizenManager.GetState().EventTribeActiveStatusChanged += OnTribeActivationChanged;
            BuildingManager.GetState().EventBuildingInstanceCreated += OnBuildingInstanceCreated;
            BuildingManager.GetState().EventDeconstructionCommandCreated += OnBuildingDeconstructionCommandCreatedOrDisposed;
            BuildingManager.GetState().EventDeconstructionCommandDisposed += OnBuildingDeconstructionCommandCreatedOrDisposed;
            ResourceManager.GetState().ResourceValueChanged += OnResourceAmountChanged;
            BuildingModesManager.GetState().EventModeActivityChangedInCommunity += OnModeActivityChangedInCommunity;
            BuildingModesManager.GetState().EventModeActivityChangedInBuilding += OnModeActivityChangedInBuilding;
            // Cluster building additions reuse OnBuildingInstanceCreated.
            ClusterManager.GetState().EventClusterBuildingAdded += OnBuildingInstanceCreated; 


            //can be nullified when traitManager is initialized (since GameEventManager can call instant comment traits)
            if (GameEventsManager)
            {
                GameEventsManager.GetState().EventGameEventCommentActivation += OnGameEventActivated;
            }

            // Per-tribe events are subscribed only for the tribes in the list at this moment.
            foreach (var tribe in CitizenManager.GetState().Tribes)
            {
                SetCallbacksForTribe(tribe);
            }
        }

        /// <summary>
        /// Removes the same subscriptions AddCallbacks makes, with the same GameEventsManager
        /// guards. It unsubscribes per-tribe handlers from the tribes currently in the list.
        /// </summary>
        private void ClearCallbacks()
        {
            TimeManager.GetState().EventTimeStopped -= OnTimeStopped;
            if (GameEventsManager)
            {
                GameEventsManager.GetState().FlagsController.EventFlagChanged -= OnTargetFlagChanged;
            }
            CitizenTribeRelationManager.EventRelationsChanged -= OnTribeRelationChanged;
            CitizenManager.GetState().EventTribeUnrestChanged -= OnTribeUnrestChanged;
            CitizenManager.GetState().EventCitizenStatusChanged -= OnTribeCitizenStatusChanged;
            CitizenManager.GetState().EventTribeStatusChanged -= OnTribeStatusChanged;
            CitizenManager.GetState().EventTribeActiveStatusChanged -= OnTribeActivationChanged;
            BuildingManager.GetState().EventBuildingInstanceCreated -= OnBuildingInstanceCreated;
            BuildingManager.GetState().EventDeconstructionCommandCreated -= OnBuildingDeconstructionCommandCreatedOrDisposed;
            BuildingManager.GetState().EventDeconstructionCommandDisposed -= OnBuildingDeconstructionCommandCreatedOrDisposed;
            ResourceManager.GetState().ResourceValueChanged -= OnResourceAmountChanged;
            BuildingModesManager.GetState().EventModeActivityChangedInCommunity -= OnModeActivityChangedInCommunity;
            BuildingModesManager.GetState().EventModeActivityChangedInBuilding -= OnModeActivityChangedInBuilding;
            ClusterManager.GetState().EventClusterBuildingAdded -= OnBuildingInstanceCreated;

            //can be nullified when traitManager is initialized (since GameEventManager can call instant comment traits)
            if (GameEventsManager)
            {
                GameEventsManager.GetState().EventGameEventCommentActivation -= OnGameEventActivated;
            }

            foreach (var tribe in CitizenManager.GetState().Tribes)
            {
                UnsetCallbacksFromTribe(tribe);
            }
        }

        /// <summary>
        /// Each tribe contributes two events: citizen count changes and skill changes.
        /// </summary>
        private void SetCallbacksForTribe(PCCitizenTribe tribe)
        {
            tribe.EventCitizenCountChanged += OnTribeCitizensChanged;
            tribe.TribeSkills.EventSkillsChanged += OnTribeSkillChanged;
        }

        private void UnsetCallbacksFromTribe(PCCitizenTribe tribe)
        {
            tribe.EventCitizenCountChanged -= OnTribeCitizensChanged;
            tribe.TribeSkills.EventSkillsChanged -= OnTribeSkillChanged;
        }

        public override void OnDestroy()
        {
            // Unsubscribes only when the game controller allows OnDestroy work for this object.
            // The event's listener list is cleared after the base call in either case.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                ClearCallbacks();
            }

            base.OnDestroy();

            ConditionCheckEvent = null;
        }
    }
}
