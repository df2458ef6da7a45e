/*
 * Holds the runtime building state: registries of building definitions and services, counters and
 * one-shot flags that drive achievements, and a per-tick record of which citizens met at social
 * buildings. Other managers report lifecycle changes through the On/Notify/Register methods, which
 * update the shared PCCreatedStructures registry where relevant and then raise the matching events
 * for listeners. Initialize must run before any structure or building is registered, because it
 * creates CreatedStructures and fills BuildingServiceById. OnGameLoaded then reconciles the
 * under-construction achievement tracker with laws already established, and OnDestroy unsubscribes
 * and drops every collection and event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModestTree;
using PC.Achievements;
using PC.Buildings;
using PC.Citizens;
using PC.Hyperlinks;
using PC.Laws;
using PC.Logistics;
using PC.Scenarios;
using PC.TechTree;
using Sirenix.OdinInspector;
using UnityEngine;
using IXRANEX;
using Zenject;

// ReSharper disable once CheckNamespace

namespace PC
{
    public class PCBuildingManagerState : VMSerializableScriptableObject
    {
        /// <summary>
        /// Zenject fills these fields; none of them is usable before injection, so Initialize and
        /// OnGameLoaded must run after it.
        /// </summary>
        [Inject] private PCCitizenTribeRelationManager TribeRelationManager;
        [Inject] public PCLogisticManager LogisticManager;
        [Inject] public PCBuildingModesManager BuildingModesManager;
        [Inject] public PCBuildingManager BuildingManager;
        [Inject] public PCCitizenManager CitizenManager;
        [Inject] public PCScenarioManager ScenarioManager;
        [Inject] public PCDefaults Defaults;
        [Inject] public PCLawManager LawManager;
        [Inject] public PCResourceSet.Factory ResourceSetFactory;
        [Inject] public PCTilesDefinitionsManager TilesDefinitionsManager;
        [Inject] public PCTechTreeManager TechTreeManager;
        [Inject] public PCHyperlinkManager HyperlinkManager;
        [Inject] public PCAchievementsManager AchievementsManager;

        public Dictionary<string, PCBuilding> BuildingById = new Dictionary<string, PCBuilding>();
        public Dictionary<string, PCBuildingService> BuildingServiceById = new Dictionary<string, PCBuildingService>();
        /// <summary>
        /// Categories listed here stay locked until TryUnlockBuildingCategory removes them.
        /// </summary>
        public HashSet<PCBuildingUiCategoryAsset> LockedBuildingCategories = new HashSet<PCBuildingUiCategoryAsset>();

        /// <summary>
        /// Asset IDs still missing for "ach_under_construction"; the achievement unlocks once this
        /// set becomes empty.
        /// </summary>
        public HashSet<string>
            Achievement_BuildingsLeftToBuilt =
                new HashSet<string>(); // Remove Buildings when unlocking corresponding laws

        /// <summary>
        /// Counters only ever go up; the road and derelict counters trigger their achievements on
        /// reaching an exact value.
        /// </summary>
        [SerializeField] private int _CumulativeBuildBuildingsCount;
        public int CumulativeBuildBuildingsCount => _CumulativeBuildBuildingsCount;

        [SerializeField] private int _CumulativeBuildRoadsCount;
        public int CumulativeBuildRoadsCount => _CumulativeBuildRoadsCount;

        [SerializeField] private int _DerelictsScavengedCount;
        public int DerelictsScavengedCount => _DerelictsScavengedCount;

        /// <summary>
        /// Keyed by building definition plus the logistic position of the structure's centre tile,
        /// then grouped by tribe; cleared whenever tribe relations are recalculated, so it only
        /// covers encounters since the last calculation.
        /// </summary>
        [SerializeField]
        private Dictionary<(PCBuilding, Vector2Int), Dictionary<PCCitizenTribe, HashSet<PCCitizen>>>
            _SocialEncouters =
                new Dictionary<(PCBuilding, Vector2Int), Dictionary<PCCitizenTribe, HashSet<PCCitizen>>>();

        public IReadOnlyDictionary<(PCBuilding, Vector2Int), Dictionary<PCCitizenTribe, HashSet<PCCitizen>>>
            SocialEncouters => _SocialEncouters;

        [field: SerializeField] public event Action<PCBuildingInstance> EventBuildingInstanceCreated;
        [field: SerializeField] public event Action<PCBuildingInstance> BuildingInstanceDisposedEvent;
        [field: SerializeField] public event Action<PCConstructionCommand> EventConstructionCommandCreated;
        [field: SerializeField] public event Action<PCConstructionCommand> EventConstructionCommandDisposed;

        [field: SerializeField]
        public event Action<PCDeconstructionCommand> EventDeconstructionCommandCreated;

        [field: SerializeField]
        public event Action<PCDeconstructionCommand> EventDeconstructionCommandDisposed;

        /// <summary>
        /// These two are the only events here without a serialized backing field.
        /// </summary>
        public event Action<PCBuilding, PCBuildingInstance> EventNonSerializedConstructionModeOn;
        public event Action EventNonSerializedConstructionModeOff;
        [field: SerializeField] public event Action<PCStructureInstance> EventNewStructureInstance;
        [field: SerializeField] public event Action<PCStructureInstance> StructureInstanceDisposedEvent;
        [field: SerializeField] public event Action<PCBuildingUiCategoryAsset> EventBuildingCategoryUnlocked;
        [field: SerializeField] public event Action<IPerkLock> EventStructureUnlocked;

        /// <summary>
        /// Flipped by ToggleInstantConstruction.
        /// </summary>
        [field: SerializeField] public bool InstantConstruction { get; private set; } = false;

        [field: SerializeField] public bool FirsReclaimAchieved { get; private set; } = false;
        [field: SerializeField] public PCCreatedStructures CreatedStructures { get; private set; }

        /// <summary>
        /// CreatedStructures is updated before listeners run, so handlers already see the new
        /// instance in the registry.
        /// </summary>
        public void OnNewBuildingInstance(PCBuildingInstance buildingInstance)
        {
            CreatedStructures.AddBuilding(buildingInstance);
            TryUnlockAchievement_UnderConstruction(buildingInstance);

            EventBuildingInstanceCreated?.Invoke(buildingInstance);
        }

        public void OnBuildingInstanceDisposed(PCBuildingInstance buildingInstance)
        {
            CreatedStructures.RemoveBuilding(buildingInstance);

            BuildingInstanceDisposedEvent?.Invoke(buildingInstance);
        }

        public void NotifyConstructionCommandCreated(PCConstructionCommand constructionCommand)
        {
            EventConstructionCommandCreated?.Invoke(constructionCommand);
        }

        public void NotifyConstructionCommandDisposed(PCConstructionCommand constructionCommand)
        {
            EventConstructionCommandDisposed?.Invoke(constructionCommand);
        }

        public void NotifyDeconstructionCommandCreated(PCDeconstructionCommand deconstructionCommand)
        {
            EventDeconstructionCommandCreated?.Invoke(deconstructionCommand);
        }

        public void NotifyDeconstructionCommandDisposed(PCDeconstructionCommand deconstructionCommand)
        {
            EventDeconstructionCommandDisposed?.Invoke(deconstructionCommand);
        }

        /// <summary>
        /// buildingInstanceToUpgrade stays null when a new building is placed rather than an
        /// existing one upgraded.
        /// </summary>
        public void NotifyConstructionModeOn(PCBuilding building,
            PCBuildingInstance buildingInstanceToUpgrade = null)
        {
            EventNonSerializedConstructionModeOn?.Invoke(building, buildingInstanceToUpgrade);
        }

        public void NotifyConstructionModeOff()
        {
            EventNonSerializedConstructionModeOff?.Invoke();
        }

        public void NotifyBuildingCategoryUnlocked(PCBuildingUiCategoryAsset category)
        {
            EventBuildingCategoryUnlocked?.Invoke(category);
        }

        public void NotifyStructureUnlocked(IPerkLock structure)
        {
            EventStructureUnlocked?.Invoke(structure);
        }

        /// <summary>
        /// Same order as buildings: registry first, then the event.
        /// </summary>
        public void RegisterStructure(PCStructureInstance structure)
        {
            CreatedStructures.AddStructure(structure);

            EventNewStructureInstance?.Invoke(structure);
        }

        public void UnregisterStructure(PCStructureInstance structure)
        {
            CreatedStructures.RemoveStructure(structure);
            StructureInstanceDisposedEvent?.Invoke(structure);
        }

        public void Initialize()
        {
            CreatedStructures = GenericFactory.Create<PCCreatedStructures>(this);
            CreatedStructures.Initialize();

            // Social encounters are wiped each time tick-based tribe relations are calculated, so
            // they accumulate only between two calculations.
            TribeRelationManager.EventTickBasedRelationsCalculated += ClearSocialEncounters;
            LawManager.GetState().EventLawEstablished += OnLawEstablished;

            foreach (var asset in BuildingManager.ServiceAssetManager.GetAssets())
            {
                // One service object per service asset, named after the asset so it is
                // identifiable in the inspector.
                var buildingService = GenericFactory.Create<PCBuildingService>(this, "PCBuildingService");
                buildingService.name = asset.name;
                buildingService.Initialize(asset);

                // Dictionary.Add throws if two assets report the same ID.
                BuildingServiceById.Add(buildingService.GetId(), buildingService);
            }

            // Throws KeyNotFoundException if the electricity service asset was not among those
            // iterated above.
            ElectricityService = BuildingServiceById[BuildingManager.ServiceAssetManager.ElectricityService.Data.ID];
        }
        
        [field: SerializeField] public PCBuildingService ElectricityService { get; private set; }

        public void IncreaseCumulativeBuildBuildingsCount()
        {
            _CumulativeBuildBuildingsCount++;
        }

        public void IncreaseCumulativeBuildRoadsCount()
        {
            _CumulativeBuildRoadsCount++;

            // Equality, not >=, so the achievement fires once when the 100th road is built; later
            // roads or a load with a higher count do not call it again.
            if (CumulativeBuildRoadsCount == 100)
            {
                AchievementsManager.UnlockAchievement("ach_the_road");
            }
        }

        public void IncreaseDerelictsScavengedCount()
        {
            _DerelictsScavengedCount++;

            // Fires on exactly the 20th scavenged derelict, by the same rule as the road counter.
            if (DerelictsScavengedCount == 20)
            {
                AchievementsManager.UnlockAchievement("ach_urban_explorer");
            }
        }

        public void ToggleInstantConstruction()
        {
            InstantConstruction = !InstantConstruction;
        }

        /// <summary>
        /// The flag makes this one-shot: only the first reclaim unlocks "ach_renovation", and the
        /// flag is serialized with the state.
        /// </summary>
        public void AchieveFirstReclaim()
        {
            if (FirsReclaimAchieved)
            {
                return;
            }

            FirsReclaimAchieved = true;
            AchievementsManager.UnlockAchievement("ach_renovation");
        }

        /// <summary>
        /// Returns early on an empty set, so building more after the tracker is exhausted never
        /// calls the unlock again; otherwise removes this instance's asset ID and unlocks if that
        /// was the last one.
        /// </summary>
        public void TryUnlockAchievement_UnderConstruction(PCBuildingInstance buildingInstance)
        {
            if (Achievement_BuildingsLeftToBuilt.IsNullOrEmpty())
            {
                return;
            }

            Achievement_BuildingsLeftToBuilt.Remove(buildingInstance.GetAssetID());
            UnlockAchievement_UnderConstruction();
        }

        /// <summary>
        /// Unlocks whenever the set is empty at the time of the call, without checking whether it
        /// was already unlocked.
        /// </summary>
        private void UnlockAchievement_UnderConstruction()
        {
            if (Achievement_BuildingsLeftToBuilt.IsEmpty())
            {
                AchievementsManager.UnlockAchievement("ach_under_construction");
            }
        }

        /// <summary>
        /// Two branches: with nothing left to track it stops listening for laws; otherwise it drops
        /// buildings of laws that are excluded by an established law or whose parent is excluded.
        /// Either way it then checks whether the set is now empty.
        /// </summary>
        private void CheckAchievement_UnderConstruction()
        {
            // messy... helps remove buildings from achievement tracker when having laws that have already been established... 

            if (Achievement_BuildingsLeftToBuilt.IsNullOrEmpty())
            {
                LawManager.GetState().EventLawEstablished -= OnLawEstablished;
            }
            else
            {
                foreach (var PCLaw in LawManager.GetState().BuildingLaws)
                {
                    if (PCLaw.GetEstablishedLawThatExcludesThisLaw != null || PCLaw.AnyParentLawExcluded)
                    {
                        // Removes by building ID; IDs not in the set are ignored by
                        // HashSet.Remove.
                        PCLaw.UnlockedBuildings.ForEach(b => { Achievement_BuildingsLeftToBuilt.Remove(b.GetId()); });
                    }
                }
            }

            UnlockAchievement_UnderConstruction();
        }

        /// <summary>
        /// The law argument is not used; any establishment triggers a full rescan of BuildingLaws.
        /// </summary>
        private void OnLawEstablished(PCLaw law)
        {
            CheckAchievement_UnderConstruction();
        }

        /// <summary>
        /// Counts citizens passing through social buildings, per tribe, for the relation
        /// calculation that later clears this data.
        /// </summary>
        public void RegisterSocialEncounter(PCStructureInstance structureInstance, PCCitizen citizen)
        {
            // The structure may hold a finished building or a construction command; a command
            // counts only if it has an existing instance, for example when that instance is being
            // rebuilt, and anything else is ignored.
            PCBuildingInstance buildingInstance = structureInstance.GetStructureContent() as PCBuildingInstance;

            if (buildingInstance == null)
            {
                PCConstructionCommand constructionCommand = structureInstance.GetStructureContent() as PCConstructionCommand;

                if (constructionCommand == null)
                {
                    return;
                }

                buildingInstance = constructionCommand.ExistitngInstance as PCBuildingInstance;

                if (buildingInstance == null)
                {
                    return;
                }
            }

            // Only encounters at an access-point function of a building flagged SocialBuilding are
            // recorded.
            if (buildingInstance.ActiveFunction is not PCBuildingFunctionAccessPoint)
            {
                return;
            }

            if (!buildingInstance.Building.Asset.Data.SocialBuilding)
            {
                return;
            }

            (PCBuilding, Vector2Int) key =
                (buildingInstance.Building, structureInstance.CenterTile.GetLogisticPosition());

            if (!_SocialEncouters.TryGetValue(key, out var encountersByTribe))
            {
                encountersByTribe = new Dictionary<PCCitizenTribe, HashSet<PCCitizen>>();
                _SocialEncouters.Add(key, encountersByTribe);
            }

            // A citizen recorded twice in one tribe stays a single entry because the inner
            // collection is a HashSet.
            if (!encountersByTribe.ContainsKey(citizen.Tribe))
            {
                encountersByTribe.Add(citizen.Tribe, new HashSet<PCCitizen> {citizen});
            }
            else
            {
                encountersByTribe[citizen.Tribe].Add(citizen);
            }
        }

        public void ClearSocialEncounters()
        {
            _SocialEncouters.Clear();
        }

        /// <summary>
        /// Returns false for categories that are not locked (already unlocked or never locked), so
        /// the event fires only on an actual change.
        /// </summary>
        public bool TryUnlockBuildingCategory(PCBuildingUiCategoryAsset category)
        {
            if (!LockedBuildingCategories.Contains(category))
            {
                return false;
            }

            LockedBuildingCategories.Remove(category);
            NotifyBuildingCategoryUnlocked(category);
            return true;
        }

        /// <summary>
        /// Runs after a save is restored, when the serialized tracker may hold IDs that established
        /// laws already made impossible.
        /// </summary>
        public void OnGameLoaded()
        {
            CreatedStructures.OnGameLoaded();

            // "Special_Encampment" is always taken out of the tracker on load, so it never blocks
            // the achievement.
            Achievement_BuildingsLeftToBuilt.Remove("Special_Encampment");

            CheckAchievement_UnderConstruction();

            // Removing before adding keeps the handler subscribed at most once even though
            // Initialize subscribed already.
            if (LawManager && !Achievement_BuildingsLeftToBuilt.IsNullOrEmpty())
            {
                // if the event was triggered before the save was loaded, the state would fail to call it... (not that you can trigger Establish laws before building a good amount of buildings to trigger the laws to avaliable to be Established on the first place idk)
                LawManager.GetState().EventLawEstablished -= OnLawEstablished;
                LawManager.GetState().EventLawEstablished += OnLawEstablished;
            }
        }

        /// <summary>
        /// Unsubscription from other managers is skipped unless
        /// PCGameController.CanExecuteOnDestroyMethod allows it; the cleanup below runs either way.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                if (TribeRelationManager != null)
                {
                    TribeRelationManager.EventTickBasedRelationsCalculated -= ClearSocialEncounters;
                }

                if (LawManager != null)
                {
                    LawManager.GetState().EventLawEstablished -= OnLawEstablished;
                }
            }

            base.OnDestroy();

            // Nulling each event drops references to all subscribers so they are not held by this
            // object after destruction.
            EventBuildingInstanceCreated = null;
            BuildingInstanceDisposedEvent = null;
            EventConstructionCommandCreated = null;
            EventConstructionCommandDisposed = null;
            EventDeconstructionCommandCreated = null;
            EventDeconstructionCommandDisposed = null;
            EventNonSerializedConstructionModeOn = null;
            EventNonSerializedConstructionModeOff = null;
            EventNewStructureInstance = null;
            StructureInstanceDisposedEvent = null;
            EventBuildingCategoryUnlocked = null;
            EventStructureUnlocked = null;

            // The null-conditional clears allow OnDestroy to run a second time after the
            // collections were already nulled.
            BuildingById?.Clear();
            BuildingById = null;

            BuildingServiceById?.Clear();
            BuildingServiceById = null;
            
            ElectricityService = null;

            LockedBuildingCategories?.Clear();
            LockedBuildingCategories = null;

            Achievement_BuildingsLeftToBuilt?.Clear();
            Achievement_BuildingsLeftToBuilt = null;

            _SocialEncouters?.Clear();
            _SocialEncouters = null;

            CreatedStructures = null;
        }

        /// <summary>
        /// Returns instances of derelict building types with at least one module whose repeatable
        /// event ID is in eventsIds; an instance is added once per matching module, so it can
        /// appear several times. An empty eventsIds yields an empty list.
        /// </summary>
        public List<PCBuildingInstance> GetAllDerelictsWithEvent(string[] eventsIds)
        {
            var result = new List<PCBuildingInstance>();

            foreach (var building in BuildingById.Values)
            {
                if (!building.IsDerelict)
                {
                    continue;
                }

                foreach (var buildingInstance in building.BuildingInstances)
                {
                    foreach (var derelictModule in buildingInstance.DerelictModulesController.DerelictModules)
                    {
                        // Module slots can be null; those are skipped before the lookup.
                        if (derelictModule == null)
                        {
                            continue;
                        }

                        // Linear LINQ Contains over the array; e.g. eventsIds {"a","b"} matches a
                        // module whose event is "b".
                        if (eventsIds.Contains(derelictModule.GetRepeatableEvent))
                        {
                            result.Add(buildingInstance);
                        }
                    }
                }
            }

            return result;
        }
    }
}
