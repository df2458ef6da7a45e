/*
 * Runs one expedition slot of an expedition handler building, from preparing a crew to unpacking
 * what comes back. Initialize creates the tokens controller, the workforce and a moving building
 * instance in its preparation phase. SetupExpeditionRequirements checks the request, builds
 * InitialData and takes the supplies. TryToAssignCitizens and LockWorkers then wait on citizen and
 * workforce events until the whole crew is working, start the moving instance and drop
 * InitialData. A return (UnpackReturnedExpedition) or a camp upgrade (HandleUpgradeToWarehouse)
 * raises the summary event and ends in ClearSlot, which readies the slot with a fresh moving
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Buildings;
using PC.Citizens;
using PC.Logistics;
using PC.Notifications;
using PC.TerrainGrid;
using PC.Tokens;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleExpeditionHandlerExpeditionSlot : VMSerializableScriptableObject,
        IWorkforceProvider, ILogisticPoint
    {
        /// <summary>
        /// Injected through Zenject, so none of these are set until injection has run on this
        /// object.
        /// </summary>
        [Inject] private PCResourceSet.Factory ResourceSetFactory;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject] private IGameManager GameManager;
        [Inject] private PCTelemetryManager TelemetryManager;
        [Inject] private ITimeManager TimeManager;
        [Inject] private PCNotificationManager NotificationManager;
        [Inject] private PCExploreRequestsManager ExploreRequestsManager;
        /// <summary>
        /// Raised only once a returned expedition is unpacked, not on an upgrade to a warehouse.
        /// </summary>
        [Inject(Id = "CoreEventExpeditionReturned")]
        private VMEventVoid CoreEventExpeditionReturned;

        /// <summary>
        /// Set by Initialize; nearly every member reads cluster, archetype and limits through it,
        /// so Initialize must run first.
        /// </summary>
        public PCBuildingFunctionModuleExpeditionHandler ExpeditionHandler;

        /// <summary>
        /// Replaced by CreateExpeditionBuildingMovingInstance on each ClearSlot, and can be set or
        /// cleared from outside through the register methods.
        /// </summary>
        [field:SerializeField]
        public PCMovingBuildingInstance RelatedExpeditionBuildingMovingInstance { get; private set; }

        /// <summary>
        /// The camp building this slot's expedition has become; while it is set the slot counts as
        /// in use.
        /// </summary>
        [SerializeField]
        private PCBuildingFunctionScavengerCamp RelatedExpeditionBuilding;
        [field:SerializeField]
        public event Action EventReturnRequested;
        [field:SerializeField]
        public event Action EventPreparationProgressed;
        [field:SerializeField]
        public event Action EventScavengeCampStateChanged;
        [field:SerializeField]
        public event Action EventExpeditionToDerelictRestoreRequested;
        /// <summary>
        /// Exists only between a successful SetupExpeditionRequirements and the launch in
        /// LockWorkers or a cancel. Many checks treat its presence as "preparing".
        /// </summary>
        [SerializeField] [OdinSerialize]
        private PCBuildingFunctionModuleExpeditionHandlerExpeditionSlotData InitialData;

        /// <summary>
        /// Holds the crew; after launch its working citizens are still read for the return summary
        /// and the tokens.
        /// </summary>
        [SerializeField]
        private PCCitizenWorkforce Workforce;

        [field:SerializeField]
        public PCTokensController TokensController { get; private set; }

        /// <summary>
        /// Set by RequestExpeditionReturn and required by UnpackReturnedExpedition; ClearSlot and
        /// CancelExpeditionReturn reset it.
        /// </summary>
        [field:SerializeField]
        public bool ReturnRequested { get; private set; }

        /// <summary>
        /// Reflects only the latest SetupExpeditionRequirements call, which resets it before
        /// checking.
        /// </summary>
        [field:SerializeField]
        public bool CanceledOnSetup { get; private set; }

        public bool CanStartExpedition => 
            InitialData == null && !IsInUse && PreparationProgress < 1f;

        public bool HasInitialData => 
            this.InitialData != null;

        /// <summary>
        /// Counts each active crew member as a fixed weight of resources. Example: 30 requested
        /// resources, 3 requested citizens and a weight of 2 give a denominator of 30 + 3*2 = 36.
        /// Once all resources are taken and one worker is active, the value is (30 + 2)/36 ≈ 0.89.
        /// </summary>
        public float PreparationProgress
        {
            get
            {
                if (InitialData == null)
                    return 0;
                
                return
                    (float)(InitialData.CollectedResources.TotalAmount + Workforce.GetUsageSlots().ActiveUsers.Count * Defaults.Data.ExpeditionWorkerPreparationWeight)/
                    (InitialData.RequestedResources.TotalAmount +
                     InitialData.RequestedCitizens.Sum(t => t.Value) * Defaults.Data.ExpeditionWorkerPreparationWeight);
            }
        }

        public int MaxRations =>
            ExpeditionHandler.MaxRations;

        public PCResourceSupplyManager SupplyManager =>
            ExpeditionHandler.ResourceStructureInstanceManager.SupplyManager;

        /// <summary>
        /// In use while preparing, while a camp building is registered, or once the moving instance
        /// has left its preparation phase.
        /// </summary>
        public bool IsInUse =>
            InitialData != null
            || RelatedExpeditionBuilding != null
            || (RelatedExpeditionBuildingMovingInstance != null && !RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase);

        /// <summary>
        /// The moving instance is created last because it reads the archetype from the handler
        /// assigned above.
        /// </summary>
        public void Initialize(PCBuildingFunctionModuleExpeditionHandler expeditionHandler)
        {
            ExpeditionHandler = expeditionHandler;
            

            TokensController = GenericFactory.Create<PCTokensController>(this);
            
            Workforce = GenericFactory.Create<PCCitizenWorkforce>(this);
            Workforce.Initialize(this, this, null, true, false, true);

            CreateExpeditionBuildingMovingInstance();
        }

        /// <summary>
        /// Builds the moving instance at the expedition starting point with this slot as owner,
        /// then tells listeners the camp state changed.
        /// </summary>
        private void CreateExpeditionBuildingMovingInstance()
        {
            RelatedExpeditionBuildingMovingInstance = GenericFactory.Create<PCMovingBuildingInstance>();
            RelatedExpeditionBuildingMovingInstance.InitializeFromExpeditionStartingPoint(this, ExpeditionHandler.ExpeditionBuildingArchetype, this);
            EventScavengeCampStateChanged?.Invoke();
        }

        /// <summary>
        /// Multiplies each day-ration resource by crew size and days. Example: a day ration of 2
        /// food for 3 citizens over 4 days requests 24 food. The handler archetype's upgrade
        /// materials are added on top when asked for.
        /// </summary>
        private PCResourceSet CreateRequestedResources(int citizensCount, int days, bool addConstructionMaterials)
        {
            PCResourceSet requestedResources = ResourceSetFactory.Create();

            foreach (KeyValuePair<PCResource, int> resourceValueByResource in ResourceManager.GetState().DayRation.ValueByResource)
            {
                requestedResources.AddResource(resourceValueByResource.Key, resourceValueByResource.Value * citizensCount * days);
            }
                
            if (addConstructionMaterials)
                requestedResources.AddFromAnother(ExpeditionHandler.ExpeditionBuildingArchetype.GetValuesByResourcesNeedForUpgrade());

            return requestedResources;
        }

        /// <summary>
        /// Only hooks the moving instance's destination events. Executing the move unbinds them,
        /// and cancelling the target choice cancels the whole expedition.
        /// </summary>
        public void CreateExpedition()
        {
            if (IsInUse)
                return;

            RelatedExpeditionBuildingMovingInstance.EventExecutingMove += OnExpeditionDestinationSet;
            RelatedExpeditionBuildingMovingInstance.EventSettingNewTargetCanceled += OnSettingNewDestinationCanceled;
        }

        private void OnExpeditionDestinationSet()
        {
            UnbindInitializationCallbacks();
        }

        /// <summary>
        /// When cancelAllowed is false it neither logs nor flags nor removes InitialData, so
        /// CanSetupExpedition can run the same checks without side effects.
        /// </summary>
        private void SetCanceledOnSetup(string log, bool cancelAllowed = true)
        {
            if (!cancelAllowed)
                return;
            
            Debug.LogWarning(log);
            CanceledOnSetup = true;
            RemoveInitialDate();
        }

        /// <summary>
        /// Ignored unless the moving instance is still preparing and no requirements exist yet, so
        /// a slot holds at most one set of requirements.
        /// </summary>
        public void SetupExpeditionRequirements(Dictionary<PCCitizenTribe, int> requestedCitizens, int days,
            bool takeConstructionMaterials = false)
        {
            if (RelatedExpeditionBuildingMovingInstance == null
                || !RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase
                || InitialData != null)
                return;

            CanceledOnSetup = false;

            // Failing checks have already set CanceledOnSetup and logged, so this just stops.
            if(!CheckExpeditionRequirements(requestedCitizens, days, true))
                return;
                
            int totalCitizens = requestedCitizens.Sum(t => t.Value);
            
            // InitialData is created before the resource check, so a shortage has to remove it
            // again through SetCanceledOnSetup.
            InitialData = GenericFactory.Create<PCBuildingFunctionModuleExpeditionHandlerExpeditionSlotData>(this);
            InitialData.Initialize(requestedCitizens, CreateRequestedResources(totalCitizens, days, takeConstructionMaterials), ResourceSetFactory.Create(this));

            if (!ResourceManager.HaveResources(InitialData.RequestedResources))
            {
                SetCanceledOnSetup("There is not enough resources", true);
                return;
            }

            // With enough resources, supplies are taken at once, which in turn starts gathering
            // the crew.
            RequestSupplies();
        }

        /// <summary>
        /// Destroys the data object immediately as well as clearing the reference, so nothing keeps
        /// a destroyed InitialData.
        /// </summary>
        private void RemoveInitialDate()
        {
            if (InitialData.SafeIsUnityNull())
                return;
            
            VMScriptableObject.DestroyImmediate(InitialData);
            InitialData = null;
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: days, minimum crew, maximum
        /// crew, availability per tribe, then total rations.
        /// </summary>
        private bool CheckExpeditionRequirements(Dictionary<PCCitizenTribe, int> requestedCitizens, int days, bool allowCancel)
        {
            if (days < Defaults.Data.RationWarningAmount)
            {
                SetCanceledOnSetup("Number of expedition days should be at least: " +
                                  Defaults.Data.RationWarningAmount, allowCancel);
                return false;
            }
                    
            int totalCitizens = requestedCitizens.Sum(t => t.Value);
            
            if (totalCitizens < ExpeditionHandler.MinCitizensInExpedition)
            {
                SetCanceledOnSetup("Expedition requires at least: " +
                                  ExpeditionHandler.MinCitizensInExpedition + " citizens", allowCancel);
                return false;
            }

            if (totalCitizens > ExpeditionHandler.MaxCitizensInExpedition)
            {
                SetCanceledOnSetup("Expedition can't have more than: " +
                                  ExpeditionHandler.MaxCitizensInExpedition + " citizens", allowCancel);
                return false;
            }
                    
            foreach (KeyValuePair<PCCitizenTribe, int> kvp in requestedCitizens)
            {
                // With the auto assigner on, all citizens of the tribe count, because it can
                // release working ones; otherwise only idle ones do. Either way a citizen must
                // belong to this building's cluster and not be sick.
                PCCluster cluster = ExpeditionHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster;
                    
                if ((cluster.ClusterCitizenManager.WorkforceDistributor.WorkforceAutoAssigner.Enabled
                    ? kvp.Key.TribeCitizensManager.GetCitizens()
                    : kvp.Key.TribeCitizensManager.GetIdleCitizens()).Count(
                    c => c.ClusterCitizenManager
                         && c.ClusterCitizenManager.Cluster == cluster
                         && !c.CitizenDiseaseManager.IsSick()) < kvp.Value)
                {
                    SetCanceledOnSetup("Required number of citizens is not available", allowCancel);
                    return false;
                }
            }

            // One ration per citizen per day. Example: 4 citizens for 5 days need 20 rations,
            // which fails against a limit of 15.
            int totalRations = totalCitizens * days;
                    
            if (totalRations > MaxRations)
            {
                SetCanceledOnSetup("Expedition can't take so much rations. Limit is: " + MaxRations +
                                  " and requested value is: " + totalRations, allowCancel);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same preconditions and checks as SetupExpeditionRequirements, with allowCancel false. It
        /// builds the requested set only to test it and destroys it right after.
        /// </summary>
        public bool CanSetupExpedition(Dictionary<PCCitizenTribe, int> requestedCitizens, int days,
            bool takeConstructionMaterials = false)
        {
            if (RelatedExpeditionBuildingMovingInstance == null
                || !RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase
                || InitialData != null)
                return false;

            if(!CheckExpeditionRequirements(requestedCitizens, days, false))
                return false;
                
            // Multiplying the day ration by citizens times days gives the same totals as
            // CreateRequestedResources.
            int totalRations = requestedCitizens.Sum(t => t.Value) * days; 
            
            PCResourceSet requestedResources = ResourceSetFactory.Create();
                    
            foreach (KeyValuePair<PCResource, int> resourceValueByResource in ResourceManager.GetState().DayRation.ValueByResource)
            {
                requestedResources.AddResource(resourceValueByResource.Key, resourceValueByResource.Value * totalRations);
            }
                
            if (takeConstructionMaterials)
                requestedResources.AddFromAnother(ExpeditionHandler.ExpeditionBuildingArchetype.GetValuesByResourcesNeedForUpgrade());

            bool haveResources = ResourceManager.HaveResources(requestedResources);
            VMScriptableObject.DestroyImmediate(requestedResources);
   

            return haveResources;
        }

        /// <summary>
        /// Requests the whole requested set in one go.
        /// </summary>
        private void RequestSupplies()
        {
            if (InitialData == null)
                return;

            TryToAddResources(InitialData.RequestedResources);
        }

        /// <summary>
        /// ResourcesAllocated stops a second take from this slot, and an empty set changes nothing.
        /// Citizens are only gathered after resources have been taken.
        /// </summary>
        public void TryToAddResources(PCResourceSet resourceToAdd)
        {
            if (InitialData == null
                || InitialData.ResourcesAllocated
                || resourceToAdd.IsEmpty())
                return;
            
            // Taken from the global stock under the expedition source type; CancelExpedition gives
            // CollectedResources back the same way.
            ResourceManager.TakeResources(resourceToAdd, new Tuple<string, string>(Enum.GetName(typeof(EResourceChangeSourceType), EResourceChangeSourceType.Expedition),
                "Expedition started"));
            
            InitialData.CollectedResources.AddFromAnother(resourceToAdd);
            InitialData.ResourcesAllocated = true;
            
            TryToAssignCitizens();
            EventPreparationProgressed?.Invoke();
        }

        /// <summary>
        /// Removes itself first, because it resubscribes whenever a tribe is short; this keeps at
        /// most one subscription from this slot.
        /// </summary>
        private void TryToAssignCitizens()
        {
            CitizenManager.GetState().EventFreeCitizenCountChanged -= TryToAssignCitizens;
            
            foreach (KeyValuePair<PCCitizenTribe, int> citizenTypeToUse in InitialData.RequestedCitizens)
            {
                // Nobody is added until every tribe can be filled at once from idle, healthy
                // citizens of this cluster.
                if (citizenTypeToUse.Key.TribeCitizensManager.GetIdleCitizens().Count(c =>
                        c.ClusterCitizenManager
                        && c.ClusterCitizenManager.Cluster == ExpeditionHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster
                        && !c.CitizenDiseaseManager.IsSick()) < citizenTypeToUse.Value)
                {
                    // Waits for the free citizen count to change and, when the auto assigner is
                    // on, asks it to release a citizen of the short tribe so a later call may
                    // succeed.
                    CitizenManager.GetState().EventFreeCitizenCountChanged += TryToAssignCitizens;
                    
                    PCCitizenWorkforceAutoAssigner autoAssigner = ExpeditionHandler.RootFunction.BuildingInstance
                        .ClusterInfo.Cluster.ClusterCitizenManager.WorkforceDistributor.WorkforceAutoAssigner;
                    
                    if (autoAssigner.Enabled)
                        autoAssigner.ReleaseCitizen(citizenTypeToUse.Key);
                    
                    return;
                }
            }

            // Takes idle healthy citizens of the cluster in enumeration order, stopping at the
            // requested count for each tribe.
            foreach (KeyValuePair<PCCitizenTribe, int> tribeToUse in InitialData.RequestedCitizens)
            {
                int addedCitizens = 0;
                foreach (PCCitizen citizenOfTribe in tribeToUse.Key.TribeCitizensManager.GetIdleCitizens().Where(
                    c =>
                        c.ClusterCitizenManager
                        && c.ClusterCitizenManager.Cluster == ExpeditionHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster
                        && !c.CitizenDiseaseManager.IsSick()))
                {
                    if (addedCitizens == tribeToUse.Value)
                    {
                        break;
                    }
                        
                    Workforce.TryToAddWorker(citizenOfTribe);
                    addedCitizens++;
                }
            }
            
            ExpeditionHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.TransferCitizens(null, Workforce.WorkingCitizens, false);

            // Out of the district the crew can only work, so each worker whose activity is not already
            // at this workforce's slots chooses its activity now instead of when its current one, or a
            // failed search's retry, ends.
            foreach (PCCitizen worker in Workforce.WorkingCitizens.Where(c => c.NeedManager.CurrentExecutionCommand?.RelatedUsageSlots != Workforce.GetUsageSlots()).ToList())
            {
                worker.NeedManager.FindNewActivityToExecute();
            }
            
            // Launching is left to LockWorkers, which waits until the crew has actually reached
            // its work.
            LockWorkers(Workforce);
        }

        /// <summary>
        /// Runs directly and as a workforce change handler. It unsubscribes first and resubscribes
        /// only while still waiting, so it never stays bound twice.
        /// </summary>
        private void LockWorkers(PCCitizenWorkforce workforce)
        {
            EventPreparationProgressed?.Invoke();
            workforce.EventWorkforceValueChanged -= LockWorkers;
            // Locks each active crew member to the current activity so needs cannot pull them away
            // before departure.
            foreach (PCCitizen citizenOfTribe in workforce.GetUsageSlots().ActiveUsers)
            {
                citizenOfTribe.NeedManager.LockCurrentActivity();
            }

            // Launches only when every assigned worker is working.
            if (workforce.GetWorkingWorkforceCount() == workforce.GetTotalWorkforceCount())
            {
                // With no workers at all there is no crew to send, so the expedition is cancelled
                // instead.
                if (workforce.GetTotalWorkforceCount() == 0)
                {
                    CancelExpedition();
                    return;
                }

                RelatedExpeditionBuildingMovingInstance.StartExpedition(Workforce);

                // The requested resources, not the collected ones, go into the moving instance's
                // local stock.
                foreach (KeyValuePair<PCResource,int> resourceValueByResource in InitialData.RequestedResources.ValueByResource)
                {
                    RelatedExpeditionBuildingMovingInstance.AddToLocalStock(resourceValueByResource.Key, resourceValueByResource.Value);
                }
        
                RelatedExpeditionBuildingMovingInstance.Telemetry_ExpeditionActionEvent("Expedition start");
                
                // Dropping InitialData ends preparation; from here IsInUse depends on the moving
                // instance and the camp.
                RemoveInitialDate();
            }
                    
            else
            {
                workforce.EventWorkforceValueChanged += LockWorkers;
            }
        }

        /// <summary>
        /// Cancelling is possible while requirements exist or while the moving instance is still
        /// preparing.
        /// </summary>
        public bool CanCancelExpedition =>
            InitialData != null || (RelatedExpeditionBuildingMovingInstance != null && RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase);

        /// <summary>
        /// The free citizen wait is dropped before the guard, so it is removed even when there is
        /// nothing left to cancel.
        /// </summary>
        public void CancelExpedition()
        {
            CitizenManager.GetState().EventFreeCitizenCountChanged -= TryToAssignCitizens;
            // Likewise the wait for the crew: handing the crew back must not start LockWorkers' own cancel.
            Workforce.EventWorkforceValueChanged -= LockWorkers;
            
            if(!CanCancelExpedition)
                return;

           
            if (InitialData != null)
            {

                // All collected resources go back, at a multiplier of 1.
                ResourceManager.AddResources(InitialData.CollectedResources, 1, new Tuple<string, string>(Enum.GetName(typeof(EResourceChangeSourceType), EResourceChangeSourceType.Expedition),
                    "Expedition cancelled"));

                // Citizens can only have been gathered after resources were allocated, so only
                // then are crew members unlocked and returned.
                if (InitialData.ResourcesAllocated)
                {
                    foreach (PCCitizen citizenOfTribe in Workforce.GetUsageSlots().ActiveUsers)
                    {
                        citizenOfTribe.NeedManager.UnlockCurrentActivity();
                    }

                    // Copied first because RemoveWorkers changes the workforce's own list while it
                    // is handed back to the cluster.
                    List<PCCitizen> workers = new List<PCCitizen>(Workforce.WorkingCitizens);
                    ExpeditionHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster.ClusterCitizenManager.AddCitizens(workers, "Expedition cancelled");
                    Workforce.RemoveWorkers(workers);
                }
                
                RemoveInitialDate();
            }
            UnbindInitializationCallbacks();
            // Runs even when there was no InitialData, so a destination pick in progress is also
            // cancelled.
            RelatedExpeditionBuildingMovingInstance.CancelExpeditionTarget();
        }

        private void UnbindInitializationCallbacks()
        {
            RelatedExpeditionBuildingMovingInstance.EventExecutingMove -= OnExpeditionDestinationSet;
            RelatedExpeditionBuildingMovingInstance.EventSettingNewTargetCanceled -= OnSettingNewDestinationCanceled;
        }

        public bool CanSetExpeditionDestination =>
            RelatedExpeditionBuildingMovingInstance != null &&
            RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase;

        /// <summary>
        /// Starts picking a target only while the moving instance is still preparing.
        /// </summary>
        public void SetExpeditionDestination()
        {
            if (CanSetExpeditionDestination)
            {
                RelatedExpeditionBuildingMovingInstance.SetNewTarget();
            }
        }

        /// <summary>
        /// Returning is possible only for a launched expedition: in use, no requirements left, and
        /// no return already pending.
        /// </summary>
        public bool CanReturn =>
            IsInUse
            && InitialData == null
            && !ReturnRequested;

        public void RequestExpeditionReturn()
        {
            if (!CanReturn)
                return;

            ReturnRequested = true;
            
            EventReturnRequested?.Invoke();
        }

        /// <summary>
        /// Registering a camp makes the slot in use through IsInUse.
        /// </summary>
        public void RegisterExpeditionBuildingFunction(PCBuildingFunctionScavengerCamp expeditionBuildingFunction)
        {
            RelatedExpeditionBuilding = expeditionBuildingFunction;
            
            EventScavengeCampStateChanged?.Invoke();
        }

        /// <summary>
        /// Clears only when the given camp is the registered one, so unregistering an older camp
        /// leaves a newer one in place.
        /// </summary>
        public void UnregisterExpeditionBuilding(PCBuildingFunctionScavengerCamp expeditionBuildingFunction)
        {
            if (expeditionBuildingFunction == RelatedExpeditionBuilding)
            {
                RelatedExpeditionBuilding = null;
                
                EventScavengeCampStateChanged?.Invoke();
            }
        }

        public void RegisterExpeditionBuildingMovingInstance(PCMovingBuildingInstance movingBuildingInstance)
        {
            RelatedExpeditionBuildingMovingInstance = movingBuildingInstance;
            
            EventScavengeCampStateChanged?.Invoke();
        }

        /// <summary>
        /// Cleared only on a match. The derelict-restore request is raised before the general state
        /// change event.
        /// </summary>
        public void UnregisterExpeditionBuildingMovingInstance(PCMovingBuildingInstance movingBuildingInstance)
        {
            if (RelatedExpeditionBuildingMovingInstance == movingBuildingInstance)
            {
                RelatedExpeditionBuildingMovingInstance = null;

                if (movingBuildingInstance.ShouldChangeToDerelict)
                {
                    EventExpeditionToDerelictRestoreRequested?.Invoke();
                }
                
                EventScavengeCampStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Requires a pending return and a live moving instance.
        /// </summary>
        public void UnpackReturnedExpedition()
        {
            if (!ReturnRequested || !RelatedExpeditionBuildingMovingInstance)
                return;
            
            // Travelers are copied before RemoveAllTravelers empties the instance. The tokens list
            // also gets the workforce's working citizens.
            List<PCCitizen> travelers = RelatedExpeditionBuildingMovingInstance.Travelers.ToList();
            var citizensToGivePosition = travelers.ToList();
            citizensToGivePosition.AddRange(Workforce.WorkingCitizens);

            RelatedExpeditionBuildingMovingInstance.RemoveAllTravelers();

            var logisticPoint = ExpeditionHandler.RootFunction.BuildingInstance.LogisticPoint;
            var destinationDistrict = ExpeditionHandler.RootFunction.BuildingInstance.ClusterInfo.Cluster;

            PCBuildingInstance destinationBuilding = ExpeditionHandler.RootFunction.BuildingInstance;

            // Travelers go to the building of the closest explorer receiver when one resolves to a
            // building; otherwise they go to this handler's building.
            PCLogisticRequestReceiver closestLogisticPoint =
                ExploreRequestsManager.GetClosestReceiverForLogisticPoint(logisticPoint, true, true, ERequestConstrain.Explorer, null, false, true);

            if (closestLogisticPoint
                && closestLogisticPoint.LogisticPoint
                && closestLogisticPoint.LogisticPoint.StructureInstance)
            {
                PCBuildingInstance buildingInstance = closestLogisticPoint.LogisticPoint.StructureInstance.GetStructureContent() as PCBuildingInstance;

                if (buildingInstance != null)
                    destinationBuilding = buildingInstance;
            }

            destinationDistrict.ClusterCitizenManager.AddCitizens(travelers, "Expedition returned", new List<PCBuildingInstance>{destinationBuilding});

            // A traveler already under a position order keeps it. Others who have a residence are
            // placed at the handler's logistic point and ordered home.
            foreach (PCCitizen traveler in travelers)
            {
                if (!traveler.PositionManager.PositionChangeCommand.Order
                    && traveler.Residence)
                {
                    traveler.PositionManager.SetNewPosition(logisticPoint);
                    var travelOrder = GenericFactory.Create<PCCitizenPositionChangeOrder>(CitizenManager.GetState());
                    travelOrder.Initialize(traveler, traveler.Residence.RootFunction.BuildingInstance.LogisticPoint);
                    travelOrder.Execute();
                }
            }
            
            // One low-priority, stackable log reports how many people joined, sourced at the
            // destination cluster.
            if (travelers.Count > 0)
            {
                PCNotificationLog log = NotificationManager
                        .CreateNotificationObject<PCNotificationLog>(
                            LocalizationStaticKeys.NOTIFICATIONS_NewPeopleJoined_Notification,
                            Defaults.CommonVisualDefinition.CriticalWarningIcon,
                            ENotificationType.NewPeopleJoined, 
                            new Dictionary<string, string>{{"Value", travelers.Count.ToString()}})
                        .AsLow()
                        .Stack(out var stackable)
                        .SetSource(destinationDistrict, stackable);
                
                NotificationManager.SendLog(log);
            }

            List<(PCCitizenTribe tribe, List<PCCitizen> citizens)> citizensBySource = new List<(PCCitizenTribe tribe, List<PCCitizen> citizens)>();

            PCResourceSet addedResources = ResourceSetFactory.Create();

            // Only non-human resources from the local stock are credited and listed. Returning
            // people are handled through the traveler list.
            foreach (KeyValuePair<PCResource, int> resourceValueByResource in RelatedExpeditionBuildingMovingInstance.LocalStock)
            {
                if (!ResourceManager.IsHumanResource(resourceValueByResource.Key, out var tribe))
                {
                    resourceValueByResource.Key.ChangeResourceValue(resourceValueByResource.Value, new Tuple<string, string>(Enum.GetName(typeof(EResourceChangeSourceType), EResourceChangeSourceType.Expedition),
                        "Expedition returned"));
                    
                    addedResources.AddResource(resourceValueByResource.Key, resourceValueByResource.Value);
                }
            }

            foreach (IGrouping<PCCitizenTribe, PCCitizen> citizenSourceGrouping in travelers.GroupBy(traveller => traveller.Tribe))
            {
                citizensBySource.Add((citizenSourceGrouping.Key, citizenSourceGrouping.ToList()));
            }

            PCExpeditionReturnModel lootSummaryData = new PCExpeditionReturnModel
            {
                TravellersModel = citizensBySource,
                WorkersModel = Workforce.WorkingCitizens,
                StandardResourceSet = addedResources,
                DestinationDistrict = destinationDistrict,
                TokensController = RelatedExpeditionBuildingMovingInstance.RelatedExpeditionSlot.TokensController,
                ExpeditionReturnType = PCExpeditionReturnModel.EExpeditionReturnType.ReturnToRadio
            };

            // The summary set is destroyed right after the event, so subscribers must not keep
            // StandardResourceSet beyond the call.
            CoreEventExpeditionReturned.Invoke();
            Telemetry_ExpeditionEndEvent("Return to base");
            EventNonSerializedExpeditionReturned?.Invoke(lootSummaryData);
            
            VMScriptableObject.DestroyImmediate(addedResources);
            
            // Tokens run before ClearSlot, because ClearSlot clears them.
            TokensController.ExecuteTokens(ExpeditionHandler.RootFunction.BuildingInstance.GetStructureInstance(), citizensToGivePosition);
            
            ClearSlot();
        }

        /// <summary>
        /// Runs tokens for travelers and workers merged without duplicates, reports the return,
        /// then frees the slot.
        /// </summary>
        public void HandleUpgradeToWarehouse(PCStructureInstance source, PCBuildingFunctionScavengerCamp.UpgradeData upgradeData)
        {

            TokensController.ExecuteTokens(source, upgradeData.AllTravelers.Union(upgradeData.Workers).Distinct().ToList());

            BuildExpeditionReturnModelOnUpgradeToWarehouse(source, upgradeData);

            ClearSlot();
        }

        /// <summary>
        /// Returns without raising anything when the source building or upgrade data is missing.
        /// </summary>
        private void BuildExpeditionReturnModelOnUpgradeToWarehouse(PCStructureInstance source, PCBuildingFunctionScavengerCamp.UpgradeData upgradeData)
        {
            if (!source || !source.BuildingInstance || upgradeData == null)
                return;

            var travelersDictionary = upgradeData.Travelers;
            var workers = upgradeData.Workers;

            PCCluster destinationDistrict = source.BuildingInstance.ClusterInfo.Cluster;

            List<PCBuildingInstance> cluster = destinationDistrict.ClusterBuildingManager.BuildingInstances;

            // Assumes a new district unless the cluster already has a warehouse other than the
            // upgraded building. Example: one other warehouse gives UpgradeToStorage.
            var expeditionType = PCExpeditionReturnModel.EExpeditionReturnType.UpgradeToStorageAndNewDistrict;

            for (int i = 0; i < cluster.Count; i++)
            {
                if (cluster[i].IsWarehouse() && !cluster[i].Equals(source.BuildingInstance))
                {
                    expeditionType = PCExpeditionReturnModel.EExpeditionReturnType.UpgradeToStorage;
                    break;
                }
            }

            List<(PCCitizenTribe tribe, List<PCCitizen> citizens)> citizensBySource = new List<(PCCitizenTribe tribe, List<PCCitizen> citizens)>();

            PCResourceSet addedResources = ResourceSetFactory.Create();

            foreach (KeyValuePair<PCResource, int> resourceValueByResource in upgradeData.Resources)
            {
                addedResources.AddResource(resourceValueByResource.Key, resourceValueByResource.Value);
            }

            foreach (KeyValuePair<PCCitizenTribe, List<PCCitizen>> citizenSourceGrouping in travelersDictionary)
            {
                citizensBySource.Add((citizenSourceGrouping.Key, citizenSourceGrouping.Value.ToList()));
            }

            PCExpeditionReturnModel lootSummaryData = new PCExpeditionReturnModel
            {
                TravellersModel = citizensBySource,
                WorkersModel = workers,
                StandardResourceSet = addedResources,
                DestinationDistrict = destinationDistrict,
                TokensController = this.TokensController,
                ExpeditionReturnType = expeditionType
            };

            Telemetry_ExpeditionEndEvent("Upgrade to warehouse");
            EventNonSerializedExpeditionReturned?.Invoke(lootSummaryData);
            
            // As in UnpackReturnedExpedition, the summary set lives only for the duration of the
            // event.
            VMScriptableObject.DestroyImmediate(addedResources);
        }

        /// <summary>
        /// Resets return state, crew and tokens, then builds a new moving instance in its
        /// preparation phase so the slot can start another expedition.
        /// </summary>
        public void ClearSlot()
        {
            RelatedExpeditionBuilding = null;
            ReturnRequested = false;
            EventScavengeCampStateChanged?.Invoke();

            Workforce.ClearWorkers();

            TokensController.ClearTokens();

            CreateExpeditionBuildingMovingInstance();
        }

        public void CancelExpeditionReturn()
        {
            if(!ReturnRequested)
                return;
            
            ReturnRequested = false;
        }

        private void OnSettingNewDestinationCanceled()
        {
            CancelExpedition();
        }

        /// <summary>
        /// Focus is possible on a camp, on a moving instance that has left preparation, or on one
        /// still preparing that has a construction command.
        /// </summary>
        public bool CanFocus =>
            RelatedExpeditionBuilding
            || RelatedExpeditionBuildingMovingInstance && (!RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase || RelatedExpeditionBuildingMovingInstance.ConstructionCommand);

        public void Focus()
        {
            if(!CanFocus)
                return;
            
            // Priority: the camp, then the construction site while preparing, then the
            // deconstruction site, then the moving instance itself.
            if (RelatedExpeditionBuilding)
            {
                PCTerrainGridController.Instance.RequestFocusOnStructureInstance(RelatedExpeditionBuilding.BuildingInstance.GetStructureInstance());
            }
            else if (RelatedExpeditionBuildingMovingInstance)
            {
                if (RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase && RelatedExpeditionBuildingMovingInstance.ConstructionCommand)
                    PCTerrainGridController.Instance.RequestFocusOnStructureInstance(RelatedExpeditionBuildingMovingInstance.ConstructionCommand.GetStructureInstance());
                else if (RelatedExpeditionBuildingMovingInstance.DeconstructionCommand)
                    PCTerrainGridController.Instance.RequestFocusOnStructureInstance(RelatedExpeditionBuildingMovingInstance.DeconstructionCommand.GetStructureInstance());
                else
                    PCTerrainGridController.Instance.RequestFocusOnMovingBuildingInstance(RelatedExpeditionBuildingMovingInstance);
            }
        }


        /// <summary>
        /// Cancels any pending expedition when the game controller allows OnDestroy logic, which
        /// returns collected resources and crew.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                CancelExpedition();
            }
            
            base.OnDestroy();
        }

        /// <summary>
        /// Skipped when the telemetry host is not initialized. Otherwise it sends the day time, the
        /// current tick and the given reason.
        /// </summary>
        public void Telemetry_ExpeditionEndEvent(string reasonInfo)
        {
            if(!TelemetryManager.HostIsInitialized)
                return;

            var parameters = new
            {
                Daytime = TelemetryManager.Telemetry_Daytime,
                Tick = this.TimeManager.CurrentTick,
                FinishResult = reasonInfo
            };

            TelemetryManager.TrySetEvent("expedition_end", parameters);
        }

        public int GetWorkforceSlots()
        {
            return ExpeditionHandler.MaxCitizensInExpedition;
        }

        /// <summary>
        /// Workers can be added while the total workforce is below the handler's maximum crew size.
        /// </summary>
        public bool CanHaveWorkers
        {
            get
            {
                return Workforce.GetTotalWorkforceCount() < GetWorkforceSlots();
            }
        }

        public string GetWorkforceProviderName =>
            this.ExpeditionHandler.RootFunction.BuildingInstance.GetNameKey();

        public PCLogisticPoint LogisticPoint =>
            this.ExpeditionHandler.RootFunction.BuildingInstance.LogisticPoint;

        /// <summary>
        /// Not serialized, and its summary object carries a resource set destroyed right after the
        /// invoke.
        /// </summary>
        [field: JsonIgnore]
        public event Action<PCExpeditionReturnModel> EventNonSerializedExpeditionReturned;

        public PCConstructionProductionCycleCommand ConstructionCommand =>
            RelatedExpeditionBuildingMovingInstance.ConstructionCommand;

        public PCCitizenWorkforce GetPrimaryWorkforce()
        {
            return Workforce;
        }

        public IReadOnlyList<PCCitizenWorkforce> GetWorkforces()
        {
            return new List<PCCitizenWorkforce> {Workforce};
        }

        /// <summary>
        /// The loaded state is checked only once the game has finished loading.
        /// </summary>
        protected override void HandleDeserialization(System.Runtime.Serialization.StreamingContext context)
        {
            base.HandleDeserialization(context);

            lock (GameManager)
            {
                GameManager.EventGameLoaded += OnGameLoaded;
            }
        }

        /// <summary>
        /// Unsubscribes so the check runs once. A slot loaded in preparation without requirements
        /// is cancelled, which clears any target pick left in progress.
        /// </summary>
        private void OnGameLoaded()
        {
            this.GameManager.EventGameLoaded -= OnGameLoaded;

            if (InitialData == null && RelatedExpeditionBuildingMovingInstance != null && RelatedExpeditionBuildingMovingInstance.IsInExpeditionPreparationPhase)
            {
                CancelExpedition();
            }
        }

        /// <summary>
        /// Requests 3 citizens of the default tribe for 3 days, that is 9 rations, through the
        /// normal setup path.
        /// </summary>
        private void INSPECTOR_SetupTestExpedition()
        {
            SetupExpeditionRequirements(new Dictionary<PCCitizenTribe, int>
            {
                {CitizenManager.GetDefaultTribe(), 3}
            }, 3);
        }
    }
}
