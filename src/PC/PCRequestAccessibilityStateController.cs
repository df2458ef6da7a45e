/*
 * Keeps one warning state on a structure (no builders, no porters or no scavengers, picked from
 * the constraint) in step with whether the structure's workforce has any citizens. While the
 * workforce is missing or empty, the controller is registered with the time manager, re-checks the
 * state on ticks and waits for a citizen to be added. Once a citizen is added, it stops polling,
 * clears the state and listens for removals, which start the polling again. Pausing stops all of
 * this and clears the state. The registration flag is serialized with the other fields, so a
 * loaded controller is not registered a second time.
 */
using System;
using Newtonsoft.Json;
using PC.Citizens;
using PC.Logistics;
using UnityEngine;
using Zenject;
using IXRANEX;
using static PC.PCStructureStateData;

namespace PC
{
    public class PCRequestAccessibilityStateController : VMSerializableScriptableObject, ITimeClient
    {
        [Inject] private ITimeManager TimeManager;
        
        [SerializeField, JsonProperty("W")] private PCCitizenWorkforce RelatedWorkforce;
        [SerializeField, JsonProperty("S")] private PCStructureContent RelatedStructureContent;
        [SerializeField, JsonProperty("C")] private ERequestConstrain Constrain;
        [SerializeField, JsonProperty("P")] private bool Paused;
        [SerializeField, JsonProperty("R")] private bool IsRegisteredInTimeManager;

        [JsonIgnore] private int RefreshTickCounter;


        /// <summary>
        /// Sets the links and the constraint, and names the object after the structure with a
        /// "_RASC" suffix. When created paused, it registers nothing until Unpause. Returns itself
        /// so the call can be chained after creation.
        /// </summary>
        public PCRequestAccessibilityStateController Initialize(PCCitizenWorkforce workforce, PCStructureContent structureContent, ERequestConstrain constrain, bool paused = false)
        {
            Paused = paused;
            RelatedWorkforce = workforce;
            RelatedStructureContent = structureContent;
            if (RelatedStructureContent)
            {
                name = RelatedStructureContent.GameObjectName + "_RASC";
            }
            Constrain = constrain;
            
            if(!paused)
            {
                RegisterCheck();
            }
            return this;
        }


        /// <summary>
        /// Does nothing when already paused. Otherwise it unregisters from ticks, drops the
        /// citizen-added listener and removes the state. The citizen-removed listener stays
        /// attached, which is why OnWorkforceRemoved checks Paused.
        /// </summary>
        public void Pause()
        {
            if (Paused) return;
            
            Paused = true;
            UnregisterCheck();
        }


        /// <summary>
        /// Does nothing when not paused. Otherwise it runs the same registration as an unpaused
        /// Initialize.
        /// </summary>
        public void Unpause()
        {
            if (!Paused) return;
            
            Paused = false;
            RegisterCheck();
        }


        /// <summary>
        /// Runs CheckState only once the counter passes tickFrequency times the time scale, then
        /// resets it. For example, with frequency 12 at time scale 1, the first tick gives 12 (not
        /// above 12) and the second gives 24, so the check runs every second tick. At time scale 2
        /// it runs every third tick, and at time scale 0 the limit is 0, so it runs on every tick.
        /// </summary>
        public void OnTick(int tickFrequency)
        {
            RefreshTickCounter += tickFrequency;
            if(RefreshTickCounter <= tickFrequency * Time.timeScale) return;
            RefreshTickCounter = 0;
            CheckState();
        }


        private void RegisterCheck()
        {
            // workforce is null during loading to prevent structure icon from bugging

            if (!RelatedWorkforce || RelatedWorkforce.GetTotalWorkforceCount() == 0)
            {
                // Evaluates the state at once instead of waiting for the first tick, then starts
                // polling. The registration flag keeps repeated calls from registering twice.
                CheckState();
                TryRegisterToTimeManager();

                if(RelatedWorkforce)
                {
                    RelatedWorkforce.EventCitizenRemoved -= OnWorkforceRemoved;
                    RelatedWorkforce.EventCitizenAdded += OnWorkforceAdded;
                }
            }
            else
            {
                // The workforce already has citizens, so there is nothing to poll. Removing the
                // handler before adding it keeps exactly one removal subscription when this runs
                // more than once.
                RelatedWorkforce.EventCitizenRemoved -= OnWorkforceRemoved;
                RelatedWorkforce.EventCitizenRemoved += OnWorkforceRemoved;
            }
        }


        /// <summary>
        /// Reverses RegisterCheck's polling and citizen-added listener. When the constraint maps to
        /// a state, it also clears that state from the structure. The citizen-removed listener is
        /// left to the callers.
        /// </summary>
        private void UnregisterCheck()
        {
            if (RelatedWorkforce)
            {
                RelatedWorkforce.EventCitizenAdded -= OnWorkforceAdded;
            }
            
            TryUnregisterFromTimeManager();
            if (GetState() is StructureState state) RelatedStructureContent.GetStructureInstance().StatesManager.RemoveState(state);
        }


        private void TryRegisterToTimeManager()
        {
            if(IsRegisteredInTimeManager) return;
            
            IsRegisteredInTimeManager = true;
            // The frequency is drawn from 10 to 14 (the upper bound of the integer Range is
            // exclusive), so separate controllers are likely to tick at different rates.
            TimeManager.RegisterClient(this, UnityEngine.Random.Range(10, 15));
        }


        private void TryUnregisterFromTimeManager()
        {
            if(!IsRegisteredInTimeManager) return;
            
            IsRegisteredInTimeManager = false;
            TimeManager.UnregisterClient(this);
        }
        

        /// <summary>
        /// A citizen arrived, so polling stops and the state is cleared. From then on only a
        /// removal can bring the warning back.
        /// </summary>
        private void OnWorkforceAdded(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            UnregisterCheck();
            RelatedWorkforce.EventCitizenRemoved += OnWorkforceRemoved;
        }


        private void OnWorkforceRemoved(PCCitizenWorkforce workforce, PCCitizen citizen)
        {
            // The removal listener outlives Pause, so this guard keeps a paused controller from
            // registering again.
            if (Paused) return;
            RegisterCheck();
        }


        /// <summary>
        /// Removes the warning when another explanation already applies or when a receiver is
        /// found, and adds it in every other case. The first explanation is that the structure
        /// already shows an inactive-cluster, no-warehouse or unreachable-area state. The second,
        /// for porter and scavenger constraints only, is a paused function, a building outside a
        /// cluster, or an empty deposit. A constraint with no mapped state makes the method return
        /// early.
        /// </summary>
        private void CheckState()
        {
            StructureState? maybeState = GetState();
            if (maybeState == null) return;

            PCStructureInstance relatedStructureInstance = RelatedStructureContent.GetStructureInstance();
            PCStructureStatesManager relatedStructureStatesManager = relatedStructureInstance.StatesManager;
            bool CheckIsInactiveClusterOrHasNoWarehouse()
            {
                return relatedStructureStatesManager.ContainsState(StructureState.InactiveCluster)
                       || relatedStructureStatesManager.ContainsState(StructureState.NoWarehouse)
                       || relatedStructureStatesManager.ContainsState(StructureState.UnreachableArea);
            }
            
            bool CheckIsPorterAndHasInactiveFunctionOrEmptyDeposit()
            {
                if (Constrain == ERequestConstrain.Porter || Constrain == ERequestConstrain.Scavenger)
                {
                    // Only building instances are checked for a paused function or cluster
                    // membership. Any other structure content counts as not deactivated.
                    bool hasDeactivatedFunction = RelatedStructureContent is PCBuildingInstance buildingInstance
                                               && (buildingInstance.ActiveFunction.IsPaused() || !buildingInstance.IsInCluster());

                    return hasDeactivatedFunction || relatedStructureStatesManager.ContainsState(StructureState.EmptyDeposit);
                }
                return false;
            }

            bool CheckHasClosestLogisticRequestReceiverWithWorkers()
            {
                return relatedStructureStatesManager.HasClosestLogisticRequestReceiverEvenWithoutWorkers(Constrain, relatedStructureInstance, true);
            }

            if (CheckIsInactiveClusterOrHasNoWarehouse()
                || CheckIsPorterAndHasInactiveFunctionOrEmptyDeposit()
                || CheckHasClosestLogisticRequestReceiverWithWorkers())
            {
                relatedStructureStatesManager.RemoveState(maybeState.Value);
            }
            else
            {
                relatedStructureStatesManager.AddState(maybeState.Value);
            }
        }

        /// <summary>
        /// Builder, Porter and Scavenger map to their own states. Every other constraint gives
        /// null, so CheckState and UnregisterCheck leave the structure's states untouched.
        /// </summary>
        private StructureState? GetState()
        {
            switch (Constrain)
            {
                case ERequestConstrain.Builder: return StructureState.NoBuilders;
                case ERequestConstrain.Porter: return StructureState.NoPorters;
                case ERequestConstrain.Scavenger: return StructureState.NoScavengers;
                default: return null;
            }
        }
        
        
        /// <summary>
        /// Also detaches the citizen-removed listener, which UnregisterCheck never removes. All
        /// cleanup is skipped when the game controller does not allow OnDestroy logic for this
        /// object.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if(RelatedWorkforce)
                {
                    RelatedWorkforce.EventCitizenRemoved -= OnWorkforceRemoved;
                }
                UnregisterCheck();
            }
            
            base.OnDestroy();
        }
    }
}
