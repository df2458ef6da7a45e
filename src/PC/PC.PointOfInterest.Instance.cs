/*
 * Tracks one point of interest tied to a derelict building module as it moves from Initial to
 * Discovered to Scavenged. Initialize stores the module and registers the instance with the
 * point-of-interest manager's state, and OnDestroy unregisters it. CheckDiscoveryConditions
 * combines the caller's resource, citizen and tribe requirements with tech perks and prerequisite
 * points of interest listed in the asset data. Discover and SetToScavenged advance the state,
 * report it to the manager and update the module. Every real state change raises
 * EventNonSerializedChangedState.
 */
using PC.Citizens;
using Sirenix.OdinInspector;
using System;
using System.Runtime.CompilerServices;
using IXRANEX;
using Zenject;
using JetBrains.Annotations;
using PC.Buildings;
using PC.TechTree;

namespace PC
{
    public class PCPointOfInterestInstance : IXRANEX.VMSerializableScriptableObject
    {
        [UnityEngine.SerializeField] private State _CurrentState;

        [Inject] private PCResourceManager ResourceManager;
        [Inject] private PCPointOfInterestManager PointOfInterestManager;
        [Inject] private PCTechTreeManager TechTreeManager;
        
        public event Action EventNonSerializedChangedState;

        /// <summary>
        /// Reads through RelatedDerelictModule, so it throws if Initialize has not run yet.
        /// </summary>
        public PCPointOfInterestDataInstance Data
        {
            get
            {
                return RelatedDerelictModule.DataInstance.PointOfInterestDataInstance;
            }
        }
        
        [field: UnityEngine.SerializeField]
        public PCBuildingDerelictModule RelatedDerelictModule { get; private set; }

        [field: UnityEngine.SerializeField]
        public bool AcknowledgedByPlayer { get; set; }

        public State CurrentState
        {
            get => _CurrentState;

            private set
            {
                // Assigning the state it already has raises no event.
                if (_CurrentState != value)
                {
                    _CurrentState = value;
                    EventNonSerializedChangedState?.Invoke();
                }
            }
        }

        public enum State
        {
            Initial,
            Discovered,
            Scavenged
        }

        /// <summary>
        /// Needs the injected PointOfInterestManager to be in place, since registration happens
        /// right away.
        /// </summary>
        public void Initialize(PCBuildingDerelictModule relatedDerelictModule)
        {
            RelatedDerelictModule = relatedDerelictModule;
            PointOfInterestManager.GetState().RegisterPointOfInterest(this);
        }

        public bool CheckDiscoveryConditions(PCResource requiredResource, bool requiresCitizens,
            PCCitizenTribe requiredTribe)
        {
            // The && chain short-circuits, so a point that has left Initial returns false without
            // querying the tech tree or the manager.
            return CurrentState == State.Initial && 
            CheckRequirements(requiredResource, requiresCitizens, requiredTribe) && 
            IsTechUnlocked() && 
            AreRequiredPointsDiscovered() && 
            AreRequiredPointsScavenged();
        }

        /// <summary>
        /// An empty TechCondition list passes; one locked perk fails the whole check.
        /// </summary>
        private bool IsTechUnlocked()
        {
            foreach (var techID in Data.Asset.Data.TechCondition)
            {
                if (TechTreeManager.GetPerkById(techID).IsLocked())
                {
                    return false;
                }
            }

            return true;
        }

        private bool AreRequiredPointsDiscovered()
        {
            foreach (var poi in Data.Asset.Data.PoIRecievedCondition)
            {
                if (!PointOfInterestManager.GetState().IsPointOfInterestDiscovered(poi))
                {
                    return false;
                }
            }

            return true;
        }
        
        private bool AreRequiredPointsScavenged()
        {
            foreach (var poi in Data.Asset.Data.PoIScavengedCondition)
            {
                if (!PointOfInterestManager.GetState().IsPointOfInterestScavenged(poi))
                {
                    return false;
                }
            }

            return true;
        }
        
        /// <summary>
        /// Does nothing unless the state is Initial, so repeated calls don't register the point
        /// twice or reset the module.
        /// </summary>
        public void Discover()
        {
            if (CurrentState != State.Initial)
            {
                return;
            }

            CurrentState = State.Discovered;
            PointOfInterestManager.GetState().RegisterPointOfInterestAsDiscovered(this);
            RelatedDerelictModule.CurrentState = PCBuildingDerelictModule.State.Transmission;
            // The cast picks the VMScriptableObject overload for the null argument.
            RelatedDerelictModule.RelatedStructureInstance.CenterTile.VisibilityController.RegisterVisibilityObserver((VMScriptableObject)null);
        }

        public void SetToScavenged()
        {
            // Discover runs first so a point can jump from Initial straight to Scavenged: Initial
            // becomes Discovered, then Scavenged. From Scavenged, Discover does nothing and the
            // check below returns.
            Discover();

            if (CurrentState != State.Discovered)
            {
                return;
            }
            CurrentState = State.Scavenged;
            PointOfInterestManager.GetState().RegisterPointOfInterestAsScavenged(this);
        }

        public override void OnDestroy()
        {
            // Unregisters only when the game controller allows OnDestroy logic for this object.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                PointOfInterestManager.GetState().UnregisterPointOfInterest(this);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Each requirement is optional: a null resource, requiresCitizens false, or a null tribe
        /// skips that check.
        /// </summary>
        private bool CheckRequirements(PCResource requiredResource, bool requiresCitizens,
            PCCitizenTribe requiredTribe)
        {
            if (requiredResource != null && !RelatedDerelictModule.DataInstance.Resources.ContainsResource(requiredResource))
            {
                return false;
            }

            if (requiresCitizens && RelatedDerelictModule.DataInstance.Asset.Data.CitizensToFound == 0)
            {
                return false;
            }

            if (requiredTribe)
            {
                // Fails if the tribe has no matching human resource, or if the module's resources
                // lack it.
                if (!ResourceManager.TryGetHumanResource(requiredTribe, out PCResource humanResource) || !RelatedDerelictModule.DataInstance.Resources.ContainsResource(humanResource))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
