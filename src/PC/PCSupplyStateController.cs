using Junkhive.Audio;
using Newtonsoft.Json;
using PC.Logistics;
using UnityEngine;
using Zenject;
using IXRANEX;
using static PC.PCStructureStateData;

namespace PC
{
    /// <summary>
    /// Keeps the NoMaterials and NoMaterialsLastCycle states of one structure in step with its
    /// supply manager, global stock and production cycle.
    /// </summary>
    public class PCSupplyStateController : VMSerializableScriptableObject
    {
        #region Injects
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private IGameManager GameManager;
        #endregion

        #region Fields
        [SerializeField]
        private PCResourceSet NeededResource;

        [SerializeField]
        private PCResourceSupplyManager SupplyManager;

        [SerializeField]
        private PCStructureInstance StructureInstance;

        [SerializeField]
        private bool IsBoundToEvents;

        [SerializeField]
        [JsonIgnore]
        private PCProductionCycle ProductionCycle;

        /// <summary>
        /// Last result of RefreshStateAndMissingResources; RefreshState reads it when the
        /// production cycle fires, without recomputing missing resources.
        /// </summary>
        [SerializeField]
        private bool ResourcesAreAvailable;
        #endregion

        #region Initialization
        /// <summary>
        /// With activate false the fields are set but no events are bound and no state is raised
        /// until Activate is called.
        /// </summary>
        public PCSupplyStateController Initialize(PCStructureInstance structureInstance, PCResourceSet neededResource, PCResourceSupplyManager supplyManager, bool activate = true)
        {
            NeededResource = neededResource;
            SupplyManager = supplyManager;
            StructureInstance = structureInstance;

            if(activate)
            {
                Activate();
            }

            return this;
        }

        /// <summary>
        /// Event bindings are lost with serialization; IsBoundToEvents marks an active controller,
        /// so the production cycle is rebound once the game starts.
        /// </summary>
        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);

            if (IsBoundToEvents)
            {
                lock (GameManager)
                {
                    GameManager.EventGameStarting += OnGameStarting;
                }
            }
        }

        private void OnGameStarting()
        {
            // One-shot: unsubscribes first so a later game start does not bind the cycle again.
            GameManager.EventGameStarting -= OnGameStarting;

            BindToProductionCycle();
        }

        /// <summary>
        /// IsBoundToEvents is set here and cleared by Deactivate, so only an active controller
        /// rebinds its cycle after loading.
        /// </summary>
        public void Activate()
        {
            BindEvents();
            IsBoundToEvents = true;
            RefreshStateAndMissingResources();
        }

        public void Deactivate()
        {
            UnbindEvents();
            IsBoundToEvents = false;
            RemoveStates();
        }

        private void BindEvents()
        {
            // Unbinding first keeps repeated Activate calls from adding the same handlers twice.
            UnbindEvents();
            SupplyManager.EventSupplyResourcesChanged += OnSupplyChanged;
            ResourceManager.GetState().ResourceValueChanged += OnResourceChanged;

            if (StructureInstance.GetStructureContent() is PCBuildingInstance buildingInstance)
            {
                buildingInstance.EventPaused += RemoveStates;
                buildingInstance.EventUnpaused += RefreshStateAndMissingResources;
            }

            BindToProductionCycle();
        }

        private void BindToProductionCycle()
        {
            // The cycle is looked up only once, and only for a building whose active function
            // provides production; other structures skip cycle checks.
            if (!ProductionCycle && StructureInstance && StructureInstance.BuildingInstance)
            {
                if (StructureInstance.BuildingInstance.ActiveFunction is IPCBuildingFunctionModuleProductionProvider provider)
                {
                    ProductionCycle = provider.GetProductionSubmodule().ProductionCycle;
                }
            }

            if (ProductionCycle)
            {
                ProductionCycle.EventNonSerializedCycleRunned += CheckProductionCycleAndSetState;
                ProductionCycle.EventNonSerializedProductionFinishedCycle += CheckProductionCycleAndSetState;
            }
        }

        private void UnbindEvents()
        {
            SupplyManager.EventSupplyResourcesChanged -= OnSupplyChanged;
            ResourceManager.GetState().ResourceValueChanged -= OnResourceChanged;

            if (StructureInstance.GetStructureContent() is PCBuildingInstance buildingInstance)
            {
                buildingInstance.EventPaused -= RemoveStates;
                buildingInstance.EventUnpaused -= RefreshStateAndMissingResources;
            }

            if (ProductionCycle)
            {
                ProductionCycle.EventNonSerializedCycleRunned -= CheckProductionCycleAndSetState;
                ProductionCycle.EventNonSerializedProductionFinishedCycle -= CheckProductionCycleAndSetState;
            }
        }

        private void OnResourceChanged(PCResource resource)
        {
            RefreshStateAndMissingResources();
        }

        private void OnSupplyChanged(PCResourceSupplyManager supplyManager)
        {
            RefreshStateAndMissingResources();
        }

        private void RemoveStates()
        {
            // Removing both states is how pausing clears any warning while the building is paused.
            StructureInstance.StatesManager.RemoveState(StructureState.NoMaterials);
            StructureInstance.StatesManager.RemoveState(StructureState.NoMaterialsLastCycle);
        }

        private void RefreshStateAndMissingResources()
        {
            // Amounts already being delivered by executing supply requests are subtracted. With 10
            // needed and 4 in transit, only 6 must be found in stock.
            PCResourceSet missingResources = SupplyManager.GetMissingResources(NeededResource);
            foreach(PCLogisticRequest request in SupplyManager.RequestProvider.Requests)
            {
                if (request is PCLogisticRequestResourceToSupply supplyRequest)
                {
                    missingResources.ChangeValueIfResourceExist(supplyRequest.Resource, -supplyRequest.ExecutingAmount);
                }
            }

            // Drops resources brought to zero or below so a fully covered need counts as empty.
            missingResources.RemoveAllEmpty();

            // An empty set counts as available without asking the resource manager.
            ResourcesAreAvailable = missingResources.IsEmpty() || ResourceManager.HaveResources(missingResources);

            RefreshState();
        }

        private void RefreshState()
        {
            if (ResourcesAreAvailable)
            {
                RemoveStates();
                return;
            }

            if (ProductionCycle)
            {
                // A cycle that is running or partly done shows NoMaterialsLastCycle instead of
                // NoMaterials; the two states never stay set together.
                if (ProductionCycle.IsRunning() || ProductionCycle.GetProgress() > 0f)
                {
                    AddNoMaterialsLastCycleState();
                    return;
                }
            }

            AddNoMaterialsState();
        }

        private void CheckProductionCycleAndSetState(PCProductionCycle _)
        {
            RefreshState();
        }

        public void Dispose()
        {
            UnbindEvents();
            RemoveStates();
            // States are removed before destruction so the structure is not left with a warning no
            // controller will clear.
            DestroyImmediate(this);
        }

        public override void OnDestroy()
        {
            if (GameManager != null)
            {
                GameManager.EventGameStarting -= OnGameStarting;
            }

            // Only this branch touches SupplyManager and ResourceManager; building pause events
            // and cycle events are left to UnbindEvents.
            if(PCGameController.CanExecuteOnDestroyMethod(this))
            {
                SupplyManager.EventSupplyResourcesChanged -= OnSupplyChanged;
                ResourceManager.GetState().ResourceValueChanged -= OnResourceChanged;
            }

            base.OnDestroy();
        }
        #endregion

        #region States
        private void AddNoMaterialsState()
        {
            StructureInstance.StatesManager.AddState(StructureState.NoMaterials);
            StructureInstance.StatesManager.RemoveState(StructureState.NoMaterialsLastCycle);
        }

        private void AddNoMaterialsLastCycleState()
        {
            StructureInstance.StatesManager.AddState(StructureState.NoMaterialsLastCycle);
            StructureInstance.StatesManager.RemoveState(StructureState.NoMaterials);
        }
        #endregion
    }
}
