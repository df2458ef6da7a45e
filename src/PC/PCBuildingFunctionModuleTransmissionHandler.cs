/*
 * Runs radio searches for a building: a receiving request or a broadcast for a resource, a tribe
 * or citizens spends radio batteries, stores the target in CurrentTransmission and starts one
 * production cycle on its own production submodule. When that cycle starts, a one-shot handler
 * sets the status. When the cycle finishes, OnTransmissionFinished asks the point-of-interest
 * manager for a discovery and raises found or not-found events. It then sends telemetry, destroys
 * the search data and resets the status to None. CurrentTransmission is the shared state: while it
 * is set, new requests are refused and the cycle may start. The last discovered point is kept and
 * announced again once a loaded game starts.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using PC.Achievements;
using PC.Buildings;
using PC.Citizens;
using PC.GameEvents;
using PC.TerrainGrid;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    public class PCBuildingFunctionModuleTransmissionHandler : PCBuildingFunctionModuleAbstract, IPCBuildingFunctionModuleProductionUser, IPCBuildingFunctionModuleProductionProvider, IProductionPointsProvider
    {
        /// <summary>
        /// Stored as the base module's integer status, so these numeric values are what gets saved
        /// and compared.
        /// </summary>
        public enum TransmissionStatus
        {
            None = 0,
            RequestReceiving = 1,
            RequestBroadcasting = 2,
            RequestBroadcastingResource = 3,
            RequestBroadcastingTribe = 4,
            RequestBroadcastingCitizen = 5
        }

        // Components
        [Inject] private PCCoroutineManager CoroutineManager;
        [Inject] private PCPointOfInterestManager PointOfInterestManager;
        [Inject] private PCDefaults Defaults;
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCResourceManager ResourceManager;
        [Inject(Id = "CoreEventRadioTransmissionSignalFound")] private VMEventVoid CoreEventRadioTransmissionSignalFound;
        [Inject(Id = "CoreEventRadioTransmissionSignalNotFound")] private VMEventVoid CoreEventRadioTransmissionSignalNotFound;
        [Inject(Id = "CoreEventPointOfInterestFoundInRadio")] private PCCoreEventPointOfInterestInstanceParameter CoreEventPointOfInterestFoundInRadio;
        [Inject] private PCGameEventsFlagsController FlagsController;
        [Inject] private IGameManager GameManager;
        [Inject] protected PCAchievementsManager AchievementsManager;
        [Inject] private PCTelemetryManager TelemetryManager;

        // Internal
        [SerializeField] private PCBuildingFunctionModuleProductionSubmodule Production;
        /// <summary>
        /// Non-null from a successful request until the cycle finishes; IsSearching,
        /// IsReadyForSearchRequest and CanStartProduction all read it.
        /// </summary>
        [SerializeField, OdinSerialize] private PCBuildingFunctionModuleTransmissionHandlerSearchData CurrentTransmission;

        // Public
        public TransmissionStatus CurrentTransmissionStatus
        {
            // Casts the inherited int CurrentModuleStatus both ways; there is no separate enum
            // field.
            get => (TransmissionStatus) CurrentModuleStatus;
            private set => CurrentModuleStatus = (int) value;
        }
        
        public override string[] GetAvailableStatuses()
        {
            // Names come back in declaration order, matching values 0 to 5.
            return Enum.GetNames(typeof(TransmissionStatus));
        }

        public PCBuildingFunctionModuleProductionSubmodule GetProductionSubmodule() => Production;

        public PCCitizenWorkforce GetWorkforce() => GetProductionSubmodule()?.GetWorkforce();

        [field: SerializeField]
        public event Action EventTransmissionStateChanged;
        /// <summary>
        /// Kept after its search ends so Focus can target it and OnGameStarting can announce it
        /// again after loading.
        /// </summary>
        [field: SerializeField] public PCPointOfInterestInstance LastPointOfInterest { get; private set; }

        // Properties
        public bool IsSearching => CurrentTransmission != null;
        public bool IsReadyForSearchRequest => CurrentTransmission == null;

        // Methods

        // Init
        public override void Initialize(PCBuildingFunctionAbstract rootFunction)
        {
            base.Initialize(rootFunction);
            // The handler builds its own submodule here; InitializeProductionLinking can later
            // replace it with another instance.
            Production = GenericFactory.Create<PCBuildingFunctionModuleProductionSubmodule>(this);
            // The radio cycle runs without assigned workers.
            Production.IsWorkforceRequired = false;
            Production.Initialize<PCBuildingFunctionModuleTransmissionHandler>(RootFunction, this, null, this);
        }

        protected override void HandleDeserialization(StreamingContext context)
        {
            base.HandleDeserialization(context);
            // Subscribes after deserialization so that the saved LastPointOfInterest is announced
            // once the game actually starts.
            lock (GameManager)
            {
                GameManager.EventGameStarting += OnGameStarting;
            }
        }

        private void OnGameStarting()
        {
            // Unsubscribes first, so the announcement happens at most once per subscription.
            GameManager.EventGameStarting -= OnGameStarting;
            if (LastPointOfInterest)
            {
                CoreEventPointOfInterestFoundInRadio.Invoke(LastPointOfInterest);
            }
        }

        public override void OnDestroy()
        {
            // GameManager is injected and may be missing if injection never ran, so the
            // unsubscribe is guarded.
            if (GameManager != null)
            {
                GameManager.EventGameStarting -= OnGameStarting;
            }
            base.OnDestroy();
        }


        public virtual void InitializeProductionLinking(PCBuildingFunctionModuleProductionSubmodule productionModule)
        {
            Production = productionModule;
            // Within this class this is the only subscription to cycle completion, so
            // OnTransmissionFinished runs only for a submodule linked here.
            Production.EventFinishedProductionCycle += OnTransmissionFinished;
        }

        private void ChangeCurrentStatus(TransmissionStatus newStatue)
        {
            CurrentTransmissionStatus = newStatue;
            // Listeners are notified on every call, even if the status value did not change.
            EventTransmissionStateChanged?.Invoke();
        }

        #region Power

        public bool HasBatteries(PCResource resource = null)
        {
            // With a resource, its asset's broadcasting cost is used; with none, the receiving
            // cost from defaults is used.
            int neededAmount = resource ? resource.Asset.Data.RadioBroadcastingCost : GetReceivingBatteriesCost;
            return HasBatteries(neededAmount);
        }

        public bool HasBatteries(int neededAmount)
        {
            // Compares against the stock of the single radio-battery resource; for example, 3
            // batteries and a cost of 3 passes, and a cost of 4 fails.
            return ResourceManager.GetResourceAmount(ResourceManager.RadioBatteryResourceAsset.Data.ID) >= neededAmount;
        }

        private bool ConsumeBatteries(int amount)
        {
            // Returns false without touching the stock, so callers abort with no partial charge.
            if (!HasBatteries(amount))
            {
                Debug.LogWarning("Not enough batteries");
                return false;
            }

            ResourceManager
                .GetResource(ResourceManager.RadioBatteryResourceAsset.Data.ID)
                .ChangeResourceValue(-amount, new Tuple<string, string>(EResourceChangeSourceType.Consumption.ToString(), RootFunction.BuildingInstance.Building.GetId()));
            return true;
        }

        #endregion


        // Requesting

        public int GetReceivingBatteriesCost => Defaults.Data.RadioReceivingCost;
        public void RequestReceiving()
        {
            // Short-circuit order matters: batteries are only spent when no search is already
            // running.
            if (!IsReadyForSearchRequest || !ConsumeBatteries(GetReceivingBatteriesCost))
            {
                return;
            }

            CurrentTransmission = GenericFactory.Create<PCBuildingFunctionModuleTransmissionHandlerSearchData>(this);
            // Receiving has no target: no resource, citizens off and no tribe.
            CurrentTransmission.Initialize(null, false, null);
            Production.EventStartingProductionCycle -= OnRequestReceivingStarted;
            // Remove-then-add keeps exactly one subscription even if a previous request left one
            // behind.
            Production.EventStartingProductionCycle += OnRequestReceivingStarted;
            // Cycle length comes from RadioReceivingTime in defaults.
            Production.SetProductionCyclePoints(Defaults.Data.RadioReceivingTime);
            // The status does not change here; it changes only when the submodule raises its
            // cycle-start event.
            Production.TryToStartProductionCycle();
        }

        private void OnRequestReceivingStarted()
        {
            Production.EventStartingProductionCycle -= OnRequestReceivingStarted;
            ChangeCurrentStatus(TransmissionStatus.RequestReceiving);
        }

        public void RequestBroadcastingResource(PCResourceAsset resourceAsset)
        {
            PCResource resource;
            // Resolves the live resource for the asset's id; if none exists, nothing is requested.
            if (ResourceManager.GetState().ResourceById.TryGetValue(resourceAsset.Data.ID, out resource))
            {
                RequestBroadcastingResource(resource);
            }
        }

        public void RequestBroadcastingResource(PCResource resource)
        {
            // Dispatch order: a tribe-template-category resource becomes a citizens broadcast, a
            // human resource becomes a tribe broadcast, a locked resource is rejected, and
            // anything else is a plain resource broadcast.
            if(resource.Category == ResourceManager.ResourceCategoriesAssets.TribeTemplateCategory)
            {
                RequestBroadcastingCitizen();
                return;
            }
            
            if (ResourceManager.IsHumanResource(resource, out PCCitizenTribe tribe))
            {
                RequestBroadcastingTribe(tribe);
                return;
            }

            if (resource.IsLocked())
            {
                Debug.LogWarning("Resource is locked");
                return;
            }

            // The broadcast time comes from the resource asset's RadioBroadcastingTime.
            RequestBroadcasting(resource, false, null, resource.Asset.Data.RadioBroadcastingTime);
        }

        public void RequestBroadcastingTribe(PCCitizenTribeAsset tribeAsset)
        {
            if (CitizenManager.TryGetTribeById(tribeAsset.Data.ID, out PCCitizenTribe tribe))
            {
                RequestBroadcastingTribe(tribe);
            }
        }

        public void RequestBroadcastingTribe(PCCitizenTribe tribe)
        {
            // A tribe must be unlocked and have a matching human resource; that resource supplies
            // the broadcast time.
            if (!tribe.IsUnlocked)
            {
                Debug.LogWarning("Tribe is locked");
                return;
            }
            if (!ResourceManager.TryGetHumanResource(tribe, out PCResource resource))
            {
                Debug.LogWarning("There is no human resource for tribe: " + tribe.Asset.Data.ID);
                return;
            }
            RequestBroadcasting(null, false, tribe, resource.Asset.Data.RadioBroadcastingTime);
        }
        
        
        public void RequestBroadcastingCitizen()
        {
            // The first resource asset in the tribe template category sets the time; if there is
            // none, the request is dropped.
            PCResourceAsset r = ResourceManager.GetAllResourceAssets().FirstOrDefault(r => r.Data.ResourceCategory == ResourceManager.ResourceCategoriesAssets.TribeTemplateCategory.Data.ID);
            if(r == null) return;
            RequestBroadcasting(null, true, null, r.Data.RadioBroadcastingTime);
        }

        /// <summary>
        /// Costs from each given target are summed. For example, a resource costing 2 plus a tribe
        /// whose human resource costs 3 gives 5. With nothing given, the result is 0.
        /// </summary>
        public int GetBroadCastingBatteryCost(PCResource resource, bool citizens, PCCitizenTribe tribe)
        {
            int batteryCost = 0;
            if (resource != null)
            {
                batteryCost += resource.Asset.Data.RadioBroadcastingCost;
            }
            if (tribe != null && ResourceManager.TryGetHumanResource(tribe, out PCResource humanResource))
            {
                batteryCost += humanResource.Asset.Data.RadioBroadcastingCost;
            }
            if (citizens)
            {
                PCResourceAsset r = ResourceManager.GetAllResourceAssets().FirstOrDefault(r => r.Data.ResourceCategory == ResourceManager.ResourceCategoriesAssets.TribeTemplateCategory.Data.ID);
                if (r != null)
                {
                    batteryCost += r.Data.RadioBroadcastingCost;
                }
            }
            return batteryCost;
        }
        
        private void RequestBroadcasting(PCResource resource, bool citizens, PCCitizenTribe tribe, int time)
        {
            // Same gate as receiving: a search must not be running, and the summed battery cost
            // must be payable.
            if (!IsReadyForSearchRequest || !ConsumeBatteries(GetBroadCastingBatteryCost(resource, citizens, tribe)))
            {
                return;
            }

            CurrentTransmission = GenericFactory.Create<PCBuildingFunctionModuleTransmissionHandlerSearchData>(this);
            // Exactly one of the three targets is set by the public broadcast requests.
            CurrentTransmission.Initialize(resource, citizens, tribe);
            Production.EventStartingProductionCycle -= OnBroadcastingStarted;
            Production.EventStartingProductionCycle += OnBroadcastingStarted;
            Production.SetProductionCyclePoints(time);
            Production.TryToStartProductionCycle();
        }
        
        private void OnBroadcastingStarted()
        {
            // One-shot: detaches itself so a later cycle start does not re-run it.
            Production.EventStartingProductionCycle -= OnBroadcastingStarted;

            // Checks Resource first, then Citizens, then Tribe, to pick the target-specific
            // status.
            if (CurrentTransmission)
            {
                if (CurrentTransmission.Resource)
                {
                    ChangeCurrentStatus(TransmissionStatus.RequestBroadcastingResource);
                }
                else if(CurrentTransmission.Citizens)
                {
                    ChangeCurrentStatus(TransmissionStatus.RequestBroadcastingCitizen);
                }
                else if(CurrentTransmission.Tribe)
                {
                    ChangeCurrentStatus(TransmissionStatus.RequestBroadcastingTribe);
                }
            }
            ChangeCurrentStatus(TransmissionStatus.RequestBroadcasting);
        }

        private void OnTransmissionFinished()
        {
            // Passed by ref so the manager can change it; telemetry counts success only when it
            // stays true and a point was returned.
            bool found = true;
            PCPointOfInterestInstance pi = PointOfInterestManager.GetState().FindPointOfInterestAndDiscover(
                RootFunction.BuildingInstance.LogisticPoint.Tile, 
                ref found,
                CurrentTransmission.Resource, 
                CurrentTransmission.Citizens,
                CurrentTransmission.Tribe);

            PCResource resource = CurrentTransmission.Resource;
            // For tribe searches, the telemetry id comes from the tribe's human resource.
            if(resource == null && CurrentTransmission.Tribe)
            {
                ResourceManager.TryGetHumanResource(CurrentTransmission.Tribe, out resource);
            }

            if (pi)
            {
                LastPointOfInterest = pi;
                CoreEventRadioTransmissionSignalFound.Invoke();
                CoreEventPointOfInterestFoundInRadio.Invoke(pi);
                // Reveals terrain within RadioTerrainRevealRange around the discovered structure's
                // tile.
                PCTerrainGridTileVisibilityController.RegisterVisibilityObserver(Defaults.Data.RadioTerrainRevealRange, 
                    pi.RelatedDerelictModule.RelatedStructureInstance.LogisticPoint.Tile.GetLogisticPosition());
                float delay = 1;
                // Saving is blocked from here until the delayed callback adds the city flag and
                // stops the block, one second later.
                GameManager.StartBlockSaveByElement(this);
                CoroutineManager.DelayedCall(delay, () =>
                {
                    FlagsController.AddCityFlag(LastPointOfInterest.Data.GetId());
                    GameManager.StopBlockSaveByElement(this);
                    TryUnlockAchievement_TeslaIsThatYou();
                });
                PointOfInterestManager.InvokeEventPointOfInterestFound(pi);
            }
            else
            {
                CoreEventRadioTransmissionSignalNotFound.Invoke();
            }

            // Label choice: the resource id if one applies, otherwise "People" for a citizens
            // broadcast, otherwise "Anything" for receiving.
            CallRadiotowerActionEventInTelemetry(resource ? resource.GetId() : CurrentTransmission.Citizens ? "People" : "Anything",
                found && pi ? "Success" : "Fail");

            // Clearing the data makes IsReadyForSearchRequest true again for the next request.
            RemoveCurrentTransmissionData();
            ChangeCurrentStatus(TransmissionStatus.None);
            // Both start handlers are detached so neither can stay attached after a cycle ends.
            Production.EventStartingProductionCycle -= OnRequestReceivingStarted;
            Production.EventStartingProductionCycle -= OnBroadcastingStarted;
        }

        public void RemoveCurrentTransmissionData()
        {
            // SafeIsUnityNull covers both a null reference and an already destroyed Unity object.
            if (CurrentTransmission.SafeIsUnityNull())
            {
                return;
            }
            // The search data is a Unity object made by the factory, so it is destroyed before the
            // reference is cleared.
            DestroyImmediate(CurrentTransmission);
            CurrentTransmission = null;
        }
        
        // Model
        public void Focus()
        {
            // Does nothing until some search has found a point of interest.
            if (!LastPointOfInterest)
            {
                return;
            }
            PCTerrainGridController.Instance.RequestFocusOnStructureInstance(
                LastPointOfInterest.RelatedDerelictModule.RelatedStructureInstance,
                false,
                false,
                true);
        }

        public bool CanStartProduction()
        {
            // A production cycle may only start while a search is pending.
            return CurrentTransmission != null;
        }

        public bool CanFinishProduction()
        {
            return true;
        }

        /// <summary>
        /// A constant 1 point; cycle length is controlled through SetProductionCyclePoints instead.
        /// </summary>
        public int GetCalculatedProductionPoints() => 1;
        public void CalculateProductionPoints()
        {
        }
        
        private void TryUnlockAchievement_TeslaIsThatYou()
        {
            AchievementsManager.UnlockAchievement("ach_radio_waves");
        }

        public void CallRadiotowerActionEventInTelemetry(string resourceId, string stateName)
        {
            // Telemetry is skipped entirely until the host is initialized.
            if (!TelemetryManager.HostIsInitialized) return;
            
            var eventObject = new
            {
                app_installation_id = TelemetryManager.Telemetry_Daytime,
                resource = resourceId,
                state = stateName
            };
            TelemetryManager.TrySetEvent("radiotower_action", eventObject);
        }
    }
}
