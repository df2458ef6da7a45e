/*
 * Models one citizen as a serializable scriptable object that owns its per-citizen managers for
 * needs, statuses, traits, diseases, position and tokens, and links it to a tribe, a cluster
 * manager, a residence and a workplace. Initialize must run first: it draws an ID from the citizen
 * manager state, seeds gender from it, creates and initializes the sub-managers, then announces
 * the citizen. The residence, workplace, tribe and cluster setters keep those links consistent,
 * refresh the long-commute warning on the workplace building, and raise change events. Kill tears
 * the links down in a fixed order, applies tribe unrest and quest counters, then destroys the
 * object; Exile presets a death cause if none exists and routes through Kill. After loading,
 * OnGameLoaded rebuilds the state that is not saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using Newtonsoft.Json;
using PC.Citizens.Needs;
using PC.Logistics;
using PC.Positions;
using PC.Quests;
using PC.TerrainGrid;
using PC.Traits;
using UnityEngine;
using IXRANEX;
using Zenject;
using Random = UnityEngine.Random;
namespace PC.Citizens
{
    public class PCCitizen : VMSerializableScriptableObject
    {
        #region Global Members

        /// <summary>
        /// Bitwise union of two terrain flags, handed to the position manager in Initialize to
        /// limit the terrain this citizen may use.
        /// </summary>
        public const PCDataTilesTuple.EType AllowedTerrain = PCDataTilesTuple.EType.ShallowWater | PCDataTilesTuple.EType.AvailableGround;

        /// <summary>
        /// Injected through Zenject; methods that reach these fields assume injection has already
        /// happened.
        /// </summary>
        [Inject] private PCCitizenManager          CitizenManager;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager;
        [Inject] private PCDefaults                Defaults;
        [Inject] private PCQuestManager            QuestManager;
        #endregion
        #region Serialized members

        /// <summary>
        /// Cleared only by Kill. Once false, Kill returns early and SetWorkplace skips its
        /// idle-state, long-path and event work.
        /// </summary>
        [SerializeField] [JsonProperty(PropertyName = "A")]  private bool                Alive = true;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "W")] 
        public PCCitizenWorkforce Workplace { get; private set; }
        /// <summary>
        /// Backing value for HasLongPathToWork, recomputed by
        /// RefreshLongPathNotificationBasedOnLongDirectPath whenever the residence or workplace
        /// changes.
        /// </summary>
        [SerializeField]  private bool                _HasLongPathToWork;
        [SerializeField] 
        [JsonProperty(PropertyName = "SK")] 
        private bool _ShouldBeKilled; 
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CW")] 
        public PCCitizenWorkforce CurrentWorkforce { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "R")]
        public PCBuildingFunctionModuleCitizensHolder Residence { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "T")]
        public PCCitizenTribe Tribe { get; private set; }
        [JsonProperty(PropertyName = "IT")]
        public bool IsTraveler;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "CM")]
        public PCClusterCitizenManager ClusterCitizenManager { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "N")]
        public PCCitizenNeedsManager NeedManager { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "S")]
        public PCCitizenStatusManager StatusManager { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "P")]
        public PCCitizenPositionManager PositionManager { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "TM")]
        public PC.Traits.PCTraitsManagerCitizen CitizenTraitsManager { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "D")]
        public PCCitizenDiseaseManager CitizenDiseaseManager { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "TC")]
        public PC.Tokens.PCTokensController TokensController { get; private set; }
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "G")]
        public EGender Gender { get; private set; }
        public bool IsAlive()
        {
            return Alive;
        }

        public bool ShouldBeKilled => _ShouldBeKilled;
        public bool IsLeisureNeedFulfilled()
        {
            // True only when leisure is strictly above its first status threshold; a value equal
            // to the threshold counts as unfulfilled.
            var leisure = NeedManager.GetLeisureNeed();
            return leisure.Value > leisure.FirstStatusThresholdValue;
        }
        #endregion

        #region Non Serialized Members
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "I")]
        public int[] Inventory { get; private set; }
        [JsonProperty(PropertyName = "LP")] 
        public Vector3 LastWorldPosition = Vector3.zero;

        [JsonProperty(PropertyName = "LR")] 
        public Quaternion LastWorldRotation = Quaternion.identity;

        [JsonProperty(PropertyName = "LI")] 
        public HashSet<MonoBehaviour> LastActiveVisualInventories = new HashSet<MonoBehaviour>();
        [JsonProperty(PropertyName = "VM")]
        public int VisualModelIndex = -1;
        public event Action EventNonSerializedWorkplaceChanged;
        public event Action EventNonSerializedCitizenStateChanged;

        [field: SerializeField]
        [field: JsonProperty(PropertyName = "ERC")]
        public event Action                        EventResidenceChanged;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "ED")]
        public event Action<PCCitizen>             EventDeath;
        [field: SerializeField]
        [field: JsonProperty(PropertyName = "ETA")]
        public event Action<PCCitizen>             EventTribeAssigned;

        [field: SerializeField]
        public int ID { get; private set; }

        [field: SerializeField] [field: JsonProperty(PropertyName = "PE")] public int PolicemanEfficiency { get; private set; }

        /// <summary>
        /// Not saved; derived from the residence's function type by RefreshIsTravelerResidence,
        /// which SetResidence, UnsetResidence and OnGameLoaded call.
        /// </summary>
        [JsonIgnore] public bool LiveInTravelerResidence { get; private set; }

        public IEnumerable<PCCitizenStatusInstance> ActiveStatuses => StatusManager.ActiveStatusesFilteredByTiersAvailability;

        #endregion

        #region Initialization

        public void Initialize()
        {
            // The ID comes from the shared citizen state and is appended to the object name,
            // tagging each instance with it.
            ID = CitizenManager.GetState().CreateNewCitizenID();
            name += " [" + ID + "]";

            // Seeding Unity's global random generator with the ID makes gender deterministic: the
            // same ID always yields the same gender. The seed also governs any Random call made
            // after this one.
            Random.InitState(ID);
            Gender = Random.value > 0.5f ? EGender.Male : EGender.Female;

            // Each sub-manager is created by the factory for this citizen and then initialized
            // with it; the tokens controller is the only one created without an Initialize call.
            NeedManager = GenericFactory.Create<PCCitizenNeedsManager>(this);
            NeedManager.Initialize(this);

            StatusManager = GenericFactory.Create<PCCitizenStatusManager>(this);
            StatusManager.Initialize(this);
            CitizenTraitsManager = GenericFactory.Create<PCTraitsManagerCitizen>(this);
            CitizenTraitsManager.Initialize(this);
            CitizenDiseaseManager = GenericFactory.Create<PCCitizenDiseaseManager>(this);
            CitizenDiseaseManager.Initialize(this);
            PositionManager = GenericFactory.Create<PCCitizenPositionManager>(this);
            PositionManager.Initialize(this, AllowedTerrain);
            TokensController = GenericFactory.Create<PC.Tokens.PCTokensController>(this);
            // Announced only after every sub-manager exists, so listeners can already read them.
            CitizenManager.GetState().InvokeEventCitizenCreated(this);
        }

        public void SetClusterCitizenManager(PCClusterCitizenManager clusterCitizenManager)
        {
            ClusterCitizenManager = clusterCitizenManager;
            // The residence is dropped when the new cluster manager is null or belongs to a
            // different cluster than the residence's building; a residence in the same cluster is
            // kept.
            if (Residence != null && (ClusterCitizenManager == null || Residence.RootFunction.BuildingInstance.ClusterInfo.Cluster != ClusterCitizenManager.Cluster))
            {
                Residence.RemoveCitizen(this);
            }
        }

        public void UnsetClusterCitizenManager()
        {
            // The residence is removed before the cluster link is cleared. A sick citizen reaching
            // this point is logged as an error but still unlinked.
            if (Residence != null)
            {
                Residence.RemoveCitizen(this);
            }
            ClusterCitizenManager = null;
            
            if (CitizenDiseaseManager.IsSick())
            {
                Debug.LogError("Something went wrong: Empty Cluster in a sick citizen.");
            }
        }

        #endregion

        #region Long path handling

        /// <summary>
        /// The setter acts only when the value changes, then asks the current workplace building to
        /// refresh its long-commute warnings.
        /// </summary>
        public bool HasLongPathToWork
        {
            get => _HasLongPathToWork;
            set
            {
                if(_HasLongPathToWork == value) return;
                
                _HasLongPathToWork = value;
                WorkplaceRefreshLongWorkersPathsWarnings(Workplace);
            }
        }

        

        private void WorkplaceRefreshLongWorkersPathsWarnings(PCCitizenWorkforce workforce)
        {
            // Null-safe through the workforce, its function and its building; does nothing if any
            // link is missing.
            if (workforce != null && workforce.CurrentFunction != null && workforce.CurrentFunction.BuildingInstance != null)
            {
                workforce.CurrentFunction.BuildingInstance.RefreshLongWorkersPathsWarnings();
            }
        }

        public void RefreshLongPathNotificationBasedOnLongDirectPath()
        {
            HasLongPathToWork = HasLongDirectPathFromWorkplaceToCurrentResidence();
        }

        /// <summary>
        /// Compares the straight-line tile distance between the workplace logistic point and the
        /// given tile strictly against the configured threshold. Example: workplace tile (10,10)
        /// and residence (13,14) give magnitude 5; with threshold 4 this returns true, with
        /// threshold 5 false. Without a workplace building it returns false and reports 0.
        /// </summary>
        public bool HasLongDirectPathFromWorkplaceToResidence(Vector2Int residencePosition, out float distanceMagnitude)
        {
            distanceMagnitude = 0;
            if (Workplace == null || Workplace.CurrentFunction == null || Workplace.CurrentFunction.BuildingInstance == null)
                return false;

            Vector2Int workplacePosition = Workplace.CurrentFunction.BuildingInstance.LogisticPoint.TilePosIndex;
            distanceMagnitude = (residencePosition - workplacePosition).magnitude;
            return distanceMagnitude > Defaults.Data.LongDirectPathWorkslotResidenceThreshold;
        }

        public bool HasLongDirectPathFromWorkplaceToCurrentResidence()
        {
            // An incomplete residence chain yields false, so unsetting the residence clears the
            // long-path flag.
            if (Residence == null || Residence.RootFunction == null || Residence.RootFunction.BuildingInstance == null)
                return false;
            float _;
            return HasLongDirectPathFromWorkplaceToResidence(Residence.RootFunction.BuildingInstance.LogisticPoint.TilePosIndex, out _);
        }

        #endregion

        #region Getters

        public bool HasAnyWorkplace => Workplace != null;

        public bool IsGoingToWorkplace()
        {
            // Incoming means registered in the workplace's usage slots but not yet arrived;
            // IsInWorkplace checks active users instead.
            return Workplace && Workplace.GetUsageSlots().ContainsIncomingUser(this);
        }

        public bool IsInWorkplace()
        {
            return Workplace && Workplace.GetUsageSlots().ContainsActiveUser(this);
        }

        public bool IsIdle()
        {
            // Same test as HasAnyWorkplace, inverted.
            return Workplace == null;
        }

        public bool IsHomeless()
        {
            // A residence that gives no shelter also counts as homeless, so HasShack implies
            // IsHomeless.
            return Residence == null || !Residence.IsProvidingShelter;
        }

        public bool IsPoliceman()
        {
            // Any non-zero efficiency marks a policeman; SetPoliceEfficiency(0) removes the role.
            return PolicemanEfficiency != 0;
        }

        public void SetPoliceEfficiency(int value)
        {
            PolicemanEfficiency = value;
        }
        #endregion

        #region Workforce handling

        public void SetWorkplace(PCCitizenWorkforce workplace)
        {
            // Resetting the flag while Workplace still holds the old value makes the old building
            // refresh its warnings if the flag had been set.
            HasLongPathToWork = false;
            Workplace = workplace;
            // The new building then refreshes with the flag cleared.
            WorkplaceRefreshLongWorkersPathsWarnings(Workplace);
            // A dead citizen skips idle-state, long-path and event updates, so any call made
            // during Kill's teardown stays silent.
            if (IsAlive())
            {
                ClusterCitizenManager?.SetCitizenIdleState(this, IsIdle());
                RefreshLongPathNotificationBasedOnLongDirectPath();
                EventNonSerializedWorkplaceChanged?.Invoke();
            }
            // Runs even for a dead citizen.
            CitizenManager.DelayFreeCitizenAmountchangedEvent();
        }

        public void SetCurrentWorkforce(PCCitizenWorkforce workforce)
        {
            CurrentWorkforce = workforce;
        }
        public PCCitizenWorkforce GetCurrentWorkforce()
        {
            if (!CurrentWorkforce)
                return Workplace;
            return CurrentWorkforce;
        }
        public void UnsetWorkplace()
        {
            SetWorkplace(null);
        }

        public void UnregisterFromAllWorkplaces(bool reopenSlot)
        {
            if (Workplace)
            {
                // reopenSlot is passed through to RemoveWorker. State listeners are notified even
                // when there is no workplace.
                Workplace.RemoveWorker(this, true, null, reopenSlot, true);
            }
            NotifyCitizenStateChanged();
        }
        #endregion

        #region Tribe handling

        public void SetFree()
        {
            // Joins the tribe's free pool only when alive and without a workplace; listeners are
            // notified in every case.
            if (IsAlive() && !HasAnyWorkplace)
            {
                Tribe.TribeCitizensManager.AddFreeCitizen(this);
            }
            NotifyCitizenStateChanged();
        }

        public void SetTaken()
        {
            // Unlike SetFree, listeners are notified only when the citizen is actually removed
            // from the free pool.
            if (IsAlive() && HasAnyWorkplace)
            {
                Tribe.TribeCitizensManager.RemoveFreeCitizen(this);
                NotifyCitizenStateChanged();
            }
        }

        

        public void SetTribe(PCCitizenTribe tribe)
        {
            // Requires a non-null tribe: the object is reparented under the tribe's Citizens
            // group, and every high need the tribe has already unlocked is unlocked here before
            // the events fire.
            Tribe = tribe;
            SetParent(Tribe, "Citizens");

            Tribe.UnlockedHighNeedsIds.ForEach(NeedManager.UnlockHighNeed);

            EventTribeAssigned?.Invoke(this);
            NotifyCitizenStateChanged();
        }

        #endregion

        public int CalculateProductionPoints()
        {
            // Constant from defaults; it does not depend on this citizen's state or traits.
            return Defaults.ProductivityPerCitizen;
        }

        #region Residence handling

        public void SetResidence(PCBuildingFunctionModuleCitizensHolder residence)
        {
            Residence = residence;
            RefreshIsTravelerResidence();
            // The citizen is placed at the residence's logistic point only when it has no position
            // yet. In that case residence must be non-null.
            if (PositionManager.LogisticPoint == null)
            {
                PositionManager.SetNewPosition(Residence.RootFunction.BuildingInstance.LogisticPoint);
            }
            // Recomputed after the change so the long-path flag reflects the new home.
            RefreshLongPathNotificationBasedOnLongDirectPath();

            EventResidenceChanged?.Invoke();
            NotifyCitizenStateChanged();
        }

        public void UnsetResidence()
        {
            Residence = null;
            RefreshIsTravelerResidence();
            RefreshLongPathNotificationBasedOnLongDirectPath();

            EventResidenceChanged?.Invoke();
            NotifyCitizenStateChanged();
        }

        private void RefreshIsTravelerResidence()
        {
            // Both traveler-holder and pier-handler functions count as traveler residences.
            LiveInTravelerResidence = Residence && (Residence.RootFunction is IPCBuildingFunctionModuleTravelersHolderProvider || Residence.RootFunction is IPCBuildingFunctionModulePierHandlerProvider);
        }

        public bool HasResidence()
        {
            return Residence != null;
        }

        public bool HasShelter()
        {
            return HasResidence() && Residence.IsProvidingShelter;
        }

        public bool HasShack()
        {
            // A residence that provides no shelter.
            return HasResidence() && Residence.IsProvidingShelter == false;
        }

        #endregion

        #region Dying handling

        public void Kill(bool invokeEvent = true, bool ignoreLog = false, bool killedInGameEvent = false, bool isStatusManagerEffectDeath = false)
        {
            // Global immortality turns every kill request into a no-op, including those coming
            // from Exile.
            if (CitizenManager.IsCitizenImmortal)
            {
                return;
            }
            // Repeated kills are ignored.
            if(Alive == false) return;

            // A locked need command defers death: only the flag is raised and nothing else
            // changes.
            if (NeedManager.CurrentExecutionCommand != null && NeedManager.CurrentExecutionCommand.IsLocked)
            {
                _ShouldBeKilled = true;
                return;
            }
            
            // Exiled citizens are counted separately and skip the dead-citizen state, the Death
            // status, the unrest and the quest counter below.
            var wasExiled = WasExiled();
            
            if (!wasExiled)
            {
                CitizenManager.GetState().IncreaseCumulativeKilledCitizenCount(1);
            }

            // Cleared before the cluster, residence and workplace teardown, so anything checking
            // IsAlive during it sees a dead citizen.
            Alive = false;
            
            if (ClusterCitizenManager)
            {
                ClusterCitizenManager.OnCitizenKilled(this);
            }
            else
            {
                Debug.LogWarning("No ClusterCitizenManager!");
            }
            
            if (!wasExiled)
            {
                // Runs while the residence and workplace are still linked, and justDied bypasses
                // the per-frame cache, so the dead-citizen state is recorded on a freshly resolved
                // structure.
                GetCurrentlyOccupiedOrDestinationStructureInstance(true)
                    .IfIs<PCStructureInstance>(structure =>
                        structure.AddDeadCitizenState(this, StatusManager.DeathCauseStatusInstance));
                AddStatus("Death", showLogWarning: !ignoreLog);
            }
            if (Residence)
            {
                Residence.RemoveCitizen(this);
            }
            // Reopens the workplace slot for another worker.
            UnregisterFromAllWorkplaces(true);
            Tribe.TribeCitizensManager.OnCitizenKilled(this);
            CitizenManager.OnCitizenKilled(this, invokeEvent, StatusManager.DeathCauseStatusInstance);

            if (!wasExiled)
            {
                // The unrest key is "Event" for game-event deaths, otherwise the death cause's
                // category, matched ignoring case; with neither, the lookup is skipped. Example: a
                // death whose cause category has no tuple falls through to the "Default" tuple,
                // and if that is also absent no tribe status is added.
                var deathUnrestTuple = killedInGameEvent || StatusManager.DeathCauseStatusInstance != null
                    ? Defaults.Data.DeathUnrestStatuses.FirstOrDefault(tuple => tuple.Item1.IsEqualIgnoringCase(killedInGameEvent ? "Event" : StatusManager.DeathCauseStatusInstance.Data.StatusCategory))
                    : null;
                if (deathUnrestTuple == null)
                {
                    deathUnrestTuple = Defaults.Data.DeathUnrestStatuses.FirstOrDefault(tuple => tuple.Item1.IsEqualIgnoringCase("Default"));
                }
                if(deathUnrestTuple != null)
                    Tribe.TribeStatusManager.AddTribeStatus(deathUnrestTuple.Item2, deathUnrestTuple.Item3);

                if (StatusManager.DeathCauseStatusInstance != null)
                {
                    // The quest death counter is keyed by cause and tribe id, and advances only
                    // when a cause is known.
                    QuestManager.GetState().QuestsProgresses.IncreaseDeathsCounter(StatusManager.DeathCauseStatusInstance, Tribe.GetId());
                }
            }
            
            // Listeners receive the citizen before DestroyImmediate; the object must not be used
            // after Kill returns.
            EventDeath?.Invoke(this);
            VMScriptableObject.DestroyImmediate(this);
        }

        public bool WasExiled()
        {
            var statusInstance = StatusManager.DeathCauseStatusInstance;
            // True only when the death cause status id is exactly BeingExiled.
            return statusInstance && statusInstance.GetId().Equals("BeingExiled");
        }

        public void Exile()
        {
            // The exiled count rises before Kill. A death cause set earlier is kept; WasExiled is
            // then false, and Kill treats the exile as an ordinary death with no event and no log
            // warning.
            CitizenManager.GetState().IncreaseCumulativeExiledCitizenCount();
            if (StatusManager.DeathCauseStatusInstance == null)
            {
                StatusManager.DeathCauseStatusInstance = NeedsDataManager.GetStatusInstanceByID("BeingExiled");
            }
            Kill(false, true, false);
        }
        #endregion
        
        #region Statuses and diseases handling
        /// <summary>
        /// Injured is a single status id, while poisoned means any active status in the poisoning
        /// category.
        /// </summary>
        public bool IsInjured => HasStatus("Injured");
        public bool IsPoisoned => HasStatusCategory(NeedsDataManager.StatusCategoriesAssetSet.PoisoningCategory);

        public bool HasStatus(PCCitizenStatusInstance status)
        {
            return StatusManager.HasActiveStatus(status);
        }

        public bool HasStatus(PCDataCitizenStatusesTuple statusTuple)
        {
            return StatusManager.HasActiveStatus(statusTuple);
        }

        public bool HasStatus(string statusId)
        {
            return StatusManager.HasActiveStatus(statusId);
        }

        public void AddStatus(string statusId, int duration = -1, bool showLogWarning = true)
        {
            StatusManager.ActivateStatus(statusId, duration, showLogWarning);

        }

        public bool HasStatusCategory(PCCitizenStatusCategoryAsset category)
        {
            return StatusManager.HasActiveStatusCategory(category);
        }

        public void RemoveStatus(string statusId)
        {
            StatusManager.RemoveStatus(statusId, true);
        }
        public void NotifyCitizenStateChanged()
        {
            // Raises the non-serialized state event used by the tribe, residence and workplace
            // handlers above.
            EventNonSerializedCitizenStateChanged?.Invoke();
        }
        #endregion

        #region Sucessors methods

        public override void OnDestroy()
        {
            // Sub-managers are disposed only when the game controller allows OnDestroy logic; the
            // base OnDestroy runs either way.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                NeedManager.Dispose();
                StatusManager.Dispose();
            }
            base.OnDestroy();
        }

        public List<PCCitizen> GetRoommates()
        {
            if (!Residence)
                return new List<PCCitizen>();
            // Scans all citizens for those sharing this residence and excludes this one; returns
            // an empty list when there is no residence.
            return CitizenManager.GetAllCitizens().Where(citizen => citizen.Residence == Residence).Except(new[] {this}).ToList();
        }

        public List<PCCitizen> GetCoworkers()
        {
            if (!Workplace)
                return new List<PCCitizen>();
            // The same scan as GetRoommates, matching on workplace.
            return CitizenManager.GetAllCitizens().Where(citizen => citizen.Workplace == Workplace).Except(new[] {this}).ToList();
        }

        public bool HasUnlockedNeed(string needId)
        {
            return NeedManager.HasUnlockedNeed(needId);
        }

        public int GetNeedValue(string needId)
        {
            // Unknown need ids read as 0 rather than failing.
            return NeedManager.TryGetNeedInstanceByID(needId, out var needInstance) ? needInstance.Value : 0;
        }

        public void SetNeed(string needId, int needValue)
        {
            // Unknown ids are ignored. The status is refreshed right after the value is set so
            // that it matches the new value.
            if (NeedManager.TryGetNeedInstanceByID(needId, out var needInstance))
            {
                needInstance.SetValue(needValue);
                needInstance.RefreshStatus();
            }
        }

        private float GetScavengeSpeedModifier()
        {
            // Multiplies the citizen and tribe multipliers, each defaulting to 1, and floors the
            // product at 0. Example: citizen 1.2 and tribe 0.5 give 0.6, while a negative product
            // gives 0.
            var scavengeSpeedModifier = CitizenTraitsManager.GetFloatModifier(ECitizenTribeModifiers.ScavengeSpeed, 1) *            
                                        Tribe.TribeTraitsManager.GetFloatModifier(ECitizenTribeModifiers.ScavengeSpeed, 1);
            return scavengeSpeedModifier > 0 ? scavengeSpeedModifier : 0;
        }
        public int GetScavengeSpeedDuration()
        {
            // Base duration scaled by the modifier and rounded: base 10 with modifier 0.6 returns
            // 6, and a zero modifier returns 0.
            return Mathf.RoundToInt(Defaults.Data.ScavengingDuration * GetScavengeSpeedModifier());
        }
        public int GetDerelictScavengeSpeedDuration()
        {
            return Mathf.RoundToInt(Defaults.Data.ScavengingDerelictDuration * GetScavengeSpeedModifier());
        }
        public float GetCarryingCapacityModifier()
        {
            // Uses the same product-and-floor rule as the scavenge modifier.
            var capacity = CitizenTraitsManager.GetFloatModifier(ECitizenTribeModifiers.CarryingCapacity, 1) *
                           Tribe.TribeTraitsManager.GetFloatModifier(ECitizenTribeModifiers.CarryingCapacity, 1);
            return capacity > 0 ? capacity : 0;
        }
        
        public int GetDiseaseProgressRateModificator()
        {
            // Integer modifiers are summed rather than multiplied, and they are not clamped.
            return CitizenTraitsManager.GetIntModifier(ECitizenTribeModifiers.DiseaseProgressRate) + Tribe.TribeTraitsManager.GetIntModifier(ECitizenTribeModifiers.DiseaseProgressRate);
        }

        #region Caching stuff
        /// <summary>
        /// Per-frame cache for GetCurrentlyOccupiedOrDestinationStructureInstance; the stamp starts
        /// at -1, so the first call always computes.
        /// </summary>
        [JsonIgnore] PCStructureInstance CurrentlyOccupiedOrDestinationStructureInstance_Cached_Value;
        [JsonIgnore] int           CurrentlyOccupiedOrDestinationStructureInstance_Cached_FrameStamp = -1;

        #endregion
        public PCStructureInstance GetCurrentlyOccupiedOrDestinationStructureInstance(bool justDied = false, bool withLogWarning = true)
        {
            // Within one frame the cached value is returned, including a cached null. justDied
            // forces recomputation, but the fresh result is still cached.
            if (!justDied && (CurrentlyOccupiedOrDestinationStructureInstance_Cached_FrameStamp == Time.frameCount))
            {
                return CurrentlyOccupiedOrDestinationStructureInstance_Cached_Value;
            }

            PCStructureInstance tempResult = null;
            PCStructureInstance structureUnderCitizen = null;
            PCStructureInstance destinationStructure = null;
            PCStructureInstance sourceStructure = null;
            PCStructureInstance workplaceStructure = null;
            PCStructureInstance residenceStructure = null;

            //Get the structure under my feets
            var pm = PositionManager;
            // The structure underfoot counts only when the citizen is standing at a logistic
            // point.
            if (pm.AtLogisticPoint && !ReferenceEquals(pm.LogisticPoint, null))
            {
                structureUnderCitizen = pm.LogisticPoint.StructureInstance;
            }
            var pmPositionChangeCommand = pm.PositionChangeCommand;
            if (pmPositionChangeCommand != null)
            {
                var logisticPath = pmPositionChangeCommand.LogisticPath;
                if (logisticPath != null)
                {
                    sourceStructure = logisticPath.GetDestinationStructureInstance();
                    destinationStructure = logisticPath.GetDestinationStructureInstance();
                }
            }
            
            IWorkforceProvider myWorkforce = null;
            
            // ReferenceEquals tests only for a null reference, unlike the implicit bool checks
            // elsewhere. The current workforce takes precedence over the assigned workplace.
            if(!ReferenceEquals(CurrentWorkforce, null))
                myWorkforce = CurrentWorkforce.GetWorkforceProvider();
            else if(!ReferenceEquals(Workplace, null))
                myWorkforce = Workplace.GetWorkforceProvider();
            if (myWorkforce != null)
            {
                // Only building and structure-content providers yield a structure; other provider
                // types leave the workplace structure null.
                if (myWorkforce is PCBuildingInstance pcBuilding)
                {
                    workplaceStructure = pcBuilding.GetStructureInstance();
                }
                else if (myWorkforce is PCStructureContent pcStaticBuilding)
                {
                    workplaceStructure = pcStaticBuilding.GetStructureInstance();
                }
            }

            var citizenResidence = Residence;
            if (!ReferenceEquals(citizenResidence, null) && !ReferenceEquals(citizenResidence.RootFunction, null) && !ReferenceEquals(citizenResidence.RootFunction.BuildingInstance, null))
            {
                residenceStructure = Residence.RootFunction.BuildingInstance.GetStructureInstance();
            }
            
            // When the needs data manager filters only for shacks or shelters, an existing
            // residence wins outright.
            if (NeedsDataManager.FiltersOnlyForShackOrShelters && residenceStructure != null)
            {
                tempResult = residenceStructure;
            }
            else 
            {
                // Otherwise the structure underfoot is used only if it is the workplace or the
                // residence.
                if (structureUnderCitizen != null)
                {
                    if (structureUnderCitizen == workplaceStructure)
                    {
                        tempResult = workplaceStructure;
                    }
                    else if (structureUnderCitizen == residenceStructure)
                    {
                        tempResult = residenceStructure;
                    }
                }
            }

            // The fallback order is: the destination if it is the workplace, then the residence,
            // then the workplace, then the raw destination. Example: a citizen walking to work
            // with both links set gets the workplace; one walking elsewhere gets the residence.
            if (tempResult == null)
            {
                if (destinationStructure != null && destinationStructure == workplaceStructure)
                {
                    tempResult = workplaceStructure;
                }
                else if (residenceStructure != null)
                {
                    tempResult = residenceStructure;
                }
                else if (workplaceStructure != null)
                {
                    tempResult = workplaceStructure;
                }
                else
                {
                    tempResult = destinationStructure;
                }
            }
            if (tempResult == null && withLogWarning)
            {
                Debug.LogWarning("GetCurrentlyOccupiedOrDestinationStructureInstance return null:\n" + 
                                 "structureUnderCitizen: " + structureUnderCitizen +
                                 "\ndestinationStructure: " + destinationStructure +
                                 "\nsourceStructure: " + sourceStructure +
                                 "\nworkplaceStructure: " + workplaceStructure +
                                 "\nresidenceStructure: " + residenceStructure);
            }
            // Null results are cached too, so later calls in the same frame skip the warning.
            CurrentlyOccupiedOrDestinationStructureInstance_Cached_Value = tempResult;
            CurrentlyOccupiedOrDestinationStructureInstance_Cached_FrameStamp = Time.frameCount;
            return tempResult;
        }

        #endregion

        #region Debuging

        public void SetInventory(int[] inventoryIDs)
        {
            Inventory = inventoryIDs;
        }

        private void FocusCitizen()
        {
            PCTerrainGridController.Instance.RequestFocusOnCitizen(this);
        }

        public void TryToFixUnlock()
        {
            // Resets the health, drinking and food needs, force-unlocks an activity command, then
            // has the need manager pick a new activity.
            var drinkingNeed = NeedManager.GetNeedInstanceByID("DrinkingNeed");
            var foodNeed = NeedManager.GetNeedInstanceByID("FoodNeed");
            NeedManager.GetHealthNeed().ResetValues();
            drinkingNeed.ResetValues();
            foodNeed.ResetValues();
            if (NeedManager.CurrentExecutionCommand is PCCitizenNeedActivityExecutionData activityCmd)
            {
                activityCmd.HardUnlock();
            }
            NeedManager.FindNewActivityToExecute();
        }

        #endregion

        #region Loading

        public void OnGameLoaded()
        {
            // Rebuilds the traveler flag, which is not saved, before the position and need
            // managers run their own load steps.
            RefreshIsTravelerResidence();
            PositionManager.OnGameLoaded();
            NeedManager.OnGameLoaded();
        }

        #endregion

        public enum EGender
        {
            Male,
            Female
        }
    }
}
