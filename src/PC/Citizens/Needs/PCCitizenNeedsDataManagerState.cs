/*
 * Builds and keeps the runtime lookup tables for citizen needs, activities, fulfillments and
 * statuses, using the asset sets held by the needs data manager. Initialize must run after
 * injection. It builds the need table first, then fulfillments, activities and statuses, then the
 * expedition activity list and a map from resource ID to the need IDs that resource fulfills.
 * While statuses are indexed, those with an unrest effect are also gathered into an unrest table.
 * Fulfillment modifiers are computed lazily from community-scale traits. Crisis notifications are
 * queued at most once per status through a time-tick event and dropped again on load and on
 * destroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC;
using PC.Buildings;
using PC.Hyperlinks;
using PC.Notifications;
using PC.Traits;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC.Citizens.Needs
{
    public class PCCitizenNeedsDataManagerState : VMSerializableScriptableObject
    {
        #region Fields, Constants, Properties, Events & Enums

        /// <summary>
        /// Injected dependencies; they are read from Initialize onward, so injection must finish
        /// before any public method is called.
        /// </summary>
        [Inject] private INotificationManager NotificationManager;
        [Inject] private PCDefaults           Defaults           = null;
        [Inject] private PCBuildingModesManager BuildingModesManager = null;
        [Inject] private PCCitizenNeedsDataManager NeedsDataManager = null;
        [Inject] private PCCitizenManager          CitizenManager   = null;
        [Inject] private PCHyperlinkManager        HyperlinkManager = null;
        [Inject] public PCTraitsManager TraitsManager = null;
        [Inject] public PCResourceManager ResourceManager = null;
        
        /// <summary>
        /// These tables are null until Initialize fills them, and OnDestroy sets them back to null.
        /// </summary>
        [SerializeField] private System.Collections.Generic.Dictionary<string, PCCitizenNeedAsset> _NeedsAssetsByID = null;
        [SerializeField] private System.Collections.Generic.Dictionary<string, PCCitizenActivityInstance> _ActivitiesByID = null;
        [SerializeField] private System.Collections.Generic.Dictionary<string, PCCitizenFulfillmentInstance> _ActivitiesFulfillmentsByID = null;
        [SerializeField] private System.Collections.Generic.Dictionary<string, PCCitizenStatusInstance> _StatusesDataByID = null;
        /// <summary>
        /// Every category from the category asset set gets a key, even one with no statuses, so
        /// lookups by a known category never miss.
        /// </summary>
        [SerializeField] private System.Collections.Generic.Dictionary<PCCitizenStatusCategoryAsset, System.Collections.Generic.List<PCCitizenStatusInstance>> _StatusesDataByCategory = null;
        [SerializeField] private System.Collections.Generic.List<PCCitizenActivityInstance> _ExpeditionDailyActivities = new System.Collections.Generic.List<PCCitizenActivityInstance>();

        /// <summary>
        /// Maps each status to (its Unrest effect value, whether it is tribe-wide with an
        /// InconstantUnrest effect); a status is listed only if at least one of the two applies.
        /// </summary>
        [SerializeField] private System.Collections.Generic.Dictionary<PCCitizenStatusInstance, (float, bool)> _StatusesAffectingUnrest = new();
        /// <summary>
        /// Per need ID, the citizens passed to AddCitizenNeedEffectToHistory; a HashSet, so adding
        /// the same citizen twice for one need keeps one entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<PCCitizen>> _NonSerializedCitizensNeedEffectsHistory = new();
        
        /// <summary>
        /// Stays null until the FulfillmentModificators getter or RefreshFulfillmentModificators
        /// creates it.
        /// </summary>
        [JsonIgnore] private System.Collections.Generic.Dictionary<string, float> _NonSerializedFulfillmentModificators = null;
        /// <summary>
        /// Maps a resource ID to the need IDs it can fulfill; filled by
        /// SetCollectionNeedsFulfilledByResources only while empty.
        /// </summary>
        [JsonIgnore] private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>> _NonSerializedNeedsFulfilledByResourceId = new();
        /// <summary>
        /// Maps a status ID to its pending tick event; a null value or a missing key both mean no
        /// notification is pending for that status.
        /// </summary>
        [JsonIgnore] private System.Collections.Generic.Dictionary<string, PCTimeTickBasedEvent> CrisisNotificationRequests = new System.Collections.Generic.Dictionary<string, PCTimeTickBasedEvent>();

        public System.Collections.Generic.IReadOnlyDictionary<string, PCCitizenNeedAsset> NeedsAssetsByID => _NeedsAssetsByID;
        public System.Collections.Generic.IReadOnlyDictionary<string, PCCitizenActivityInstance> ActivitiesByID => _ActivitiesByID;
        public System.Collections.Generic.IReadOnlyDictionary<string, PCCitizenFulfillmentInstance> ActivitiesFulfillmentsByID => _ActivitiesFulfillmentsByID;
        public System.Collections.Generic.IReadOnlyDictionary<string, PCCitizenStatusInstance> StatusesDataByID => _StatusesDataByID;
        public System.Collections.Generic.IReadOnlyDictionary<PCCitizenStatusCategoryAsset, System.Collections.Generic.List<PCCitizenStatusInstance>> StatusesDataByCategory => _StatusesDataByCategory;
        public System.Collections.Generic.IReadOnlyList<PCCitizenActivityInstance> ExpeditionDailyActivities => _ExpeditionDailyActivities;
        public System.Collections.Generic.IReadOnlyDictionary<PCCitizenStatusInstance, (float, bool)> StatusesAffectingUnrest => _StatusesAffectingUnrest;
        /// <summary>
        /// On first access this creates and fills the table. Later reads return the cached values
        /// until RefreshFulfillmentModificators rebuilds them.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, float> FulfillmentModificators
        {
            get
            {
                if(_NonSerializedFulfillmentModificators is null)
                {
                    _NonSerializedFulfillmentModificators = new System.Collections.Generic.Dictionary<string, float>();
                    RefreshFulfillmentModificators();
                }
                return _NonSerializedFulfillmentModificators;
            }
        }
        public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.List<string>> NeedsFulfilledByResourceId => _NonSerializedNeedsFulfilledByResourceId;
        public System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.HashSet<PCCitizen>> CitizensNeedEffectsHistory => _NonSerializedCitizensNeedEffectsHistory;

        /// <summary>
        /// TotalCount counts every matching active status across the citizens counted, and
        /// StatusesCount splits that total per status, so its values add up to TotalCount.
        /// </summary>
        [Serializable]
        [JsonIgnoreSerialization]
        public class StatusesByCategory
        {
            public int TotalCount;
            public Dictionary<PCCitizenStatusInstance, int> StatusesCount = new Dictionary<PCCitizenStatusInstance, int>();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Order matters here: the expedition list looks activities up in ActivitiesByID, and the
        /// resource-to-needs map reads the fulfillments, so both must come after the tables they
        /// read. A duplicate asset ID makes Dictionary.Add throw, and an expedition activity ID
        /// with no matching activity throws KeyNotFoundException.
        /// </summary>
        public void Initialize()
        {
            SetParent(NeedsDataManager);
            
            _NeedsAssetsByID = new System.Collections.Generic.Dictionary<string, PCCitizenNeedAsset>();
            foreach (var needAsset in NeedsDataManager.NeedAssetSet.GetAssets()) {
                // Each need asset refreshes its cached data before it is indexed by its ID.
                needAsset.RefreshCachedData();
                _NeedsAssetsByID.Add(needAsset.Data.ID, needAsset);
            }
            
            InitializeFulfillments();
            InitializeActivities();
            InitializeStatuses();
            
            foreach (var activityId in Defaults.Data.ExpeditionDailyActivities)
            {
                _ExpeditionDailyActivities.Add(ActivitiesByID[activityId]);
            }
            
            SetCollectionNeedsFulfilledByResources();
        }

        private void InitializeFulfillments()
        {
            _ActivitiesFulfillmentsByID = new System.Collections.Generic.Dictionary<string, PCCitizenFulfillmentInstance>();
            // One list of all building modes is passed to every fulfillment.
            var buildingModes = BuildingModesManager.GetState().BuildingModesByID.Values.ToList();
            foreach (var citizenFulfillmentAsset in NeedsDataManager.ActivitiesFulfillmentAssetSet.GetAssets()) {
                PCCitizenFulfillmentInstance fulfillment = GenericFactory.Create<PCCitizenFulfillmentInstance>(this, "Fulfillments");
                fulfillment.Initialize(citizenFulfillmentAsset, buildingModes);
                _ActivitiesFulfillmentsByID.Add(citizenFulfillmentAsset.Data.ID, fulfillment);
            }
        }

        private void InitializeActivities()
        {
            _ActivitiesByID = new System.Collections.Generic.Dictionary<string, PCCitizenActivityInstance>();
            foreach (PCCitizenActivityAsset citizenActivityAsset in NeedsDataManager.ActivityAssetSet.GetAssets())
            {
                PCCitizenActivityInstance instance = GenericFactory.Create<PCCitizenActivityInstance>(this, "Activities");
                instance.Initialize(citizenActivityAsset, this);
                _ActivitiesByID.Add(citizenActivityAsset.Data.ID, instance);
            }
        }

        private void InitializeStatuses()
        {
            _StatusesDataByID = new System.Collections.Generic.Dictionary<string, PCCitizenStatusInstance>();
            _StatusesDataByCategory = new System.Collections.Generic.Dictionary<PCCitizenStatusCategoryAsset, System.Collections.Generic.List<PCCitizenStatusInstance>>();
            // An empty list is created for each category up front, so categories that no status
            // uses still appear in the table.
            foreach (PCCitizenStatusCategoryAsset categoryAsset in NeedsDataManager.StatusCategoriesAssetSet.GetAssets())
            {
                _StatusesDataByCategory.Add(categoryAsset,new System.Collections.Generic.List<PCCitizenStatusInstance>());
            }
            foreach (var statusAsset in NeedsDataManager.StatusAssetSet.GetAssets())
            {
                var instance = GenericFactory.Create<PCCitizenStatusInstance>(this, "Statuses");
                instance.Initialize(statusAsset, NeedsDataManager.StatusCategoriesAssetSet);
                _StatusesDataByID.Add(instance.Data.ID, instance);
                System.Collections.Generic.List<PCCitizenStatusInstance> statusesInCategory = null;
                // A status with no category stays in the ID table but is left out of both the
                // category table and the unrest table.
                if(instance.CategoryAsset == null) continue;
                
                // A status whose category is missing from the category asset set gets a new list
                // here instead of failing.
                if (!_StatusesDataByCategory.TryGetValue(instance.CategoryAsset, out statusesInCategory))
                {
                    statusesInCategory = new System.Collections.Generic.List<PCCitizenStatusInstance>();
                    _StatusesDataByCategory.Add(instance.CategoryAsset, statusesInCategory);
                }
                statusesInCategory.Add(instance);
                // The instance was added to the ID table above, so this lookup finds it. Example:
                // a non-tribe-wide status with Unrest 0 is skipped, while a tribe-wide status with
                // InconstantUnrest and Unrest 0 is stored as (0, true).
                var unrest = GetStatusEffectValue(instance.GetId(), PCCitizenStatusManager.StatusEffect.Unrest);
                var inconstUnrest = instance.IsTribeWide && HaveEffect(instance, PCCitizenStatusManager.StatusEffect.InconstantUnrest);
                if((unrest != 0 || inconstUnrest) && !_StatusesAffectingUnrest.ContainsKey(instance))
                {
                    _StatusesAffectingUnrest.Add(instance, (unrest, inconstUnrest));
                }
            }
        }

        /// <summary>
        /// Returns the value of the first effect whose converted type equals effectId. An unknown
        /// status ID or a missing effect gives 0, so a value of 0 cannot tell "no effect" apart
        /// from "effect worth 0"; use HaveEffect for that.
        /// </summary>
        public float GetStatusEffectValue(string statusId, PCCitizenStatusManager.StatusEffect effectId)
        {
            StatusesDataByID.TryGetValue(statusId, out PCCitizenStatusInstance statusInstance);

            if (statusInstance == null)
            {
                return 0f;
            }
            var tuple = Array.Find(statusInstance.Data.Effects,
                effect => EnumHelpers<PCCitizenStatusManager.StatusEffect>.Convert(effect.Item1) == effectId);
            return tuple?.Item2 ?? 0f;
        }
        
        /// <summary>
        /// True when any effect of the status converts to effectId; statusInstance must not be
        /// null.
        /// </summary>
        public bool HaveEffect(PCCitizenStatusInstance statusInstance, PCCitizenStatusManager.StatusEffect effectId)
        {
            var tuple = Array.Find(statusInstance.Data.Effects,
                effect => EnumHelpers<PCCitizenStatusManager.StatusEffect>.Convert(effect.Item1) == effectId);
            return tuple != null;
        }

        /// <summary>
        /// Same count as the overload below, taken over every citizen held by the citizen manager.
        /// </summary>
        public System.Collections.Generic.Dictionary<PCCitizenStatusCategoryAsset, StatusesByCategory> GetStatusesInCategoryCountByType(
            PCDataCitizenStatusesCategoriesTuple.EType type)
        {
            return GetStatusesInCategoryCountByType(CitizenManager.GetState().Citizens, type);
        }
        
        /// <summary>
        /// Counts active, tier-available statuses per category of the given type. Example: two
        /// citizens with status A and one with status B, both in category C, give C → TotalCount 3,
        /// StatusesCount {A: 2, B: 1}. Categories with no matching status are left out of the
        /// result.
        /// </summary>
        public System.Collections.Generic.Dictionary<PCCitizenStatusCategoryAsset, StatusesByCategory> GetStatusesInCategoryCountByType(
            System.Collections.Generic.List<PCCitizen> citizens,
            PCDataCitizenStatusesCategoriesTuple.EType type)
        {
            var statsByCategory = new System.Collections.Generic.Dictionary<PCCitizenStatusCategoryAsset, StatusesByCategory>();
            foreach (var citizen in citizens) {
                foreach (var citizenStatusInstance in citizen.StatusManager.ActiveStatusesFilteredByTiersAvailability) {
                    if(citizenStatusInstance.CategoryAsset == null || citizenStatusInstance.CategoryAsset.Data.Type != type) continue;
                    if (!statsByCategory.TryGetValue(citizenStatusInstance.CategoryAsset, out StatusesByCategory statsOfCategory))
                    {
                        statsOfCategory = new StatusesByCategory();
                        statsByCategory.Add(citizenStatusInstance.CategoryAsset, statsOfCategory);
                    }

                    statsOfCategory.TotalCount++;
                    if (!statsOfCategory.StatusesCount.ContainsKey(citizenStatusInstance))
                    {
                        statsOfCategory.StatusesCount.Add(citizenStatusInstance, 1);
                    }
                    else
                    {
                        statsOfCategory.StatusesCount[citizenStatusInstance]++;
                    }
                }
            }
            
            return statsByCategory;
        }
        
        /// <summary>
        /// Returns true as soon as any resource in the set shows a deficit; an empty set returns
        /// false.
        /// </summary>
        public bool HasPrimaryNeedsWithResourceDeficit(PCResourceSet needResources)
        {
            foreach (var resourceKV in needResources.ValueByResource)
            {
                if (HasPrimaryNeedsWithResourceDeficit(resourceKV.Key))
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Only the food and drinking needs are checked. The loop stops at the first ID matching
        /// either one, so if a resource fulfills both, whichever comes first in the list decides
        /// which category is tested; any other resource returns false.
        /// </summary>
        public bool HasPrimaryNeedsWithResourceDeficit(PCResource needResource)
        {
            // Adds up the citizens that have any status of the category and compares that sum with
            // the resource's root complementary value. Example: 4 citizens with one hunger status
            // and 2 with another make 6, so a value of 5 is not enough.
            bool HasEnoughResources(PCCitizenStatusCategoryAsset categoryAsset)
            {
                var needStatuses = NeedsDataManager.GetStatusInstancesByCategory(categoryAsset);
                var citizenCount = 0;
                foreach (var needStatus in needStatuses) {
                    citizenCount+= CitizenManager.GetTotalCitizensWithActiveStatus(needStatus);
                }
                return needResource.GetRootComplementaryResource().GetValueWithComplementary() >= citizenCount;
            }
            
            var fulfilledNeedsIds = NeedsDataManager.GetNeedsFulfilledByResourceId(needResource.GetId());
            var needsCategory = false;
            var thirstNeedsCategory = false;
            foreach (var fulfilledNeedsId in fulfilledNeedsIds) {
                if (fulfilledNeedsId == NeedsDataManager.NeedAssetSet.FoodNeed.Data.ID) {
                    needsCategory = true;
                    break;
                }
                if (fulfilledNeedsId == NeedsDataManager.NeedAssetSet.DrinkingNeed.Data.ID) {
                    thirstNeedsCategory = true;
                    break;
                }
            }
            if (needsCategory) {
                return !HasEnoughResources(NeedsDataManager.StatusCategoriesAssetSet.HungerCategory);
            }
            if (thirstNeedsCategory) {
                return !HasEnoughResources(NeedsDataManager.StatusCategoriesAssetSet.ThirstCategory);
            }
            
            return false;
        }

        /// <summary>
        /// Asks the hyperlink manager to open the filter view, focused on this category's ID.
        /// </summary>
        public void ShowStatusCategoryFilterView(PCCitizenStatusCategoryAsset categoryAsset)
        {
            HyperlinkManager.RequestCustomHyperlinkActivation(
                PCDataHyperlinksTuple.EDestination.FilterView,
                PCDataHyperlinksTuple.EChildDestination.Category,
                categoryAsset.Data.ID);
        }

        /// <summary>
        /// The citizen set for a need is created the first time that need is recorded.
        /// </summary>
        public void AddCitizenNeedEffectToHistory(string needID, PCCitizen citizen)
        {
            if (!_NonSerializedCitizensNeedEffectsHistory.TryGetValue(needID, out var history))
            {
                history = new();
                _NonSerializedCitizensNeedEffectsHistory.Add(needID, history);
            }
            
            history.Add(citizen);
        }

        public void ClearCitizensNeedsEffectsHistory()
        {
            _NonSerializedCitizensNeedEffectsHistory.Clear();
        }

        /// <summary>
        /// Rebuilds the table from activated traits of the ModifyFulfillment type, hidden ones
        /// included, keeping only those at Community scale. The first value for a target is stored
        /// as it is. Each later value for the same target is merged in through
        /// AccumulateFloatModifier with a base value of 1.
        /// </summary>
        public void RefreshFulfillmentModificators()
        {
            if (_NonSerializedFulfillmentModificators == null)
            {
                _NonSerializedFulfillmentModificators = new System.Collections.Generic.Dictionary<string, float>();
            }
            else
            {
                _NonSerializedFulfillmentModificators.Clear();
            }

            foreach (PCTraitInstanceModifyFulfillment traitModifyingFulfillment in TraitsManager
                         .GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.ModifyFulfillment, exceptHidden: false)
                         .Where(
                             t => t.Trait.Asset.Data.Scale == PCDataTraitsTuple.EScale.Community
                         )
                         .Cast<PCTraitInstanceModifyFulfillment>()
                    ) 
            {
                // i walks FloatValues in step with TargetIDs, so each target ID is paired with the
                // value at the same index.
                int i = 0;
                foreach (string targetID in traitModifyingFulfillment.TargetIDs)
                {
                    float fulfillmentModificator = traitModifyingFulfillment.FloatValues[i];
                    if (!_NonSerializedFulfillmentModificators.ContainsKey(targetID))
                    {
                        _NonSerializedFulfillmentModificators.Add(targetID, traitModifyingFulfillment.FloatValues[i]);
                    }
                    else
                    {
                        float modificator = _NonSerializedFulfillmentModificators[targetID];
                        PCTraitsManager.AccumulateFloatModifier(ref modificator, fulfillmentModificator,
                            true, baseValue: 1f);
                        _NonSerializedFulfillmentModificators[targetID] = modificator;
                    }

                    i++;
                }
            }
        }
        
        /// <summary>
        /// Does nothing once the map holds entries, so repeated calls do not rebuild it. Resources
        /// that fulfill no need get no key.
        /// </summary>
        private void SetCollectionNeedsFulfilledByResources()
        {
            if (_NonSerializedNeedsFulfilledByResourceId.IsNullOrEmpty())
            {
                foreach (var resourceKV in ResourceManager.GetState().ResourceById)
                {
                    PCResource resource = resourceKV.Value;
                    string resourceID = resource.GetId();
                    List<string> needsList = GetNeedsFulfilledByResourceId(resourceID).ToList();
                    if (needsList.IsNullOrEmpty()
                        || _NonSerializedNeedsFulfilledByResourceId.ContainsKey(resourceID)) continue;

                    _NonSerializedNeedsFulfilledByResourceId.Add(resourceID, needsList);
                }
            }
        }
        
        /// <summary>
        /// Collects the need IDs from the NeedsChange of every fulfillment whose resource
        /// requirement contains the resource. The HashSet drops a need that several fulfillments
        /// share.
        /// </summary>
        private IEnumerable<string> GetNeedsFulfilledByResourceId(string resourceID)
        {
            System.Collections.Generic.HashSet<string> needIds = new System.Collections.Generic.HashSet<string>();
            
            foreach (PCCitizenFulfillmentInstance fulfillmentInstance in ActivitiesFulfillmentsByID.Values)
            {
                if (fulfillmentInstance.ResourcesRequirement.ContainsResource(resourceID))
                {
                    fulfillmentInstance.Data.NeedsChange.ForEach(t => needIds.Add(t.Item1));
                }
            }

            return needIds;
        }

        /// <summary>
        /// If a tick event is already pending for this status, the request is ignored. Otherwise a
        /// new event is created with the status ID as its parameter and ExecuteCrisisNotification
        /// as its callback.
        /// </summary>
        public void RequestSendCrisisNotification(string statusId)
        {
            if (CrisisNotificationRequests.TryGetValue(statusId, out var timeTick) && timeTick != null) return;

            // The key is added with a null value first, so the indexer assignment below works
            // whether or not the status was seen before.
            if(!CrisisNotificationRequests.ContainsKey(statusId)){
                CrisisNotificationRequests.Add(statusId,null);
            }
            CrisisNotificationRequests[statusId] = PoolingManager.Create<PCTimeTickBasedEvent>().Initialize(
                2,
                ExecuteCrisisNotification,
                statusId);
        }
        
        /// <summary>
        /// The pending slot is cleared before sending, so the next request for the same status can
        /// schedule again. The status ID must exist in _StatusesDataByID.
        /// </summary>
        private void ExecuteCrisisNotification(PCTimeTickBasedEvent timeTick)
        {
            string statusId = (string) timeTick.Parameters[0];
            CrisisNotificationRequests[statusId] = null;
            SendNeedCrisisNotification(_StatusesDataByID[statusId]);
        }
        
        /// <summary>
        /// The status must have a category, since its Data is read right away. Nothing is sent if a
        /// critical NeedCrisis log for the same category already exists.
        /// </summary>
        private void SendNeedCrisisNotification(PCCitizenStatusInstance status)
        {
            PCCitizenStatusCategoryAsset categoryAsset = status.CategoryAsset;
            string statusCategoryId = categoryAsset.Data.ID;
            if ( NotificationManager.GetLogs(ENotificationPriorityLevel.Critical, ENotificationType.NeedCrisis).Any(
                    n => n.SourceData &&  n.SourceData.StatusCategory.Data.ID == statusCategoryId))
            {
                return;
            }
            var citizens = CitizenManager.GetState().Citizens;
            // Sends only when at least 30% of citizens have the status. With 10 citizens, 3 passes
            // (0.3) and 2 stops. With no citizens, 0/0 gives NaN, the comparison is false, and the
            // method returns.
            if(!(citizens.Count(c=> c.StatusManager.ActiveStatusesFilteredByTiersAvailability.Contains(status)) / (float) citizens.Count >= 0.3)) return;

            // Only the hunger, thirst and health categories have a description key; any other
            // category ends here without a log.
            string descriptionKey = string.Empty;
            
            if (statusCategoryId == NeedsDataManager.StatusCategoriesAssetSet.HungerCategory.Data.ID)
            {
                descriptionKey =  LocalizationStaticKeys.LOGS_Log_30PercentHunger;
            }
            else if (statusCategoryId == NeedsDataManager.StatusCategoriesAssetSet.ThirstCategory.Data.ID)
            {
                descriptionKey =  LocalizationStaticKeys.LOGS_Log_30PercentThirst;
            }
            else if (statusCategoryId == NeedsDataManager.StatusCategoriesAssetSet.HealthCategory.Data.ID)
            {
                descriptionKey =  LocalizationStaticKeys.LOGS_Log_30PercentSick;
            }
            else
            {
                return;
            }
            
            // The log is marked critical and sourced from the category, which is what the
            // duplicate check above matches against.
            PCNotificationLog log = NotificationManager
                .CreateNotificationObject<PCNotificationLog>(descriptionKey, categoryAsset.GetIcon, ENotificationType.NeedCrisis)
                .SetSource(categoryAsset)
                .AsCritical();
        
            NotificationManager.SendLog(log);
        }
        
        /// <summary>
        /// Unregisters the callback from every pending event so none fires after the requests are
        /// dropped, then empties the table.
        /// </summary>
        private void ClearCrisisNotificationRequests()
        {
            if (CrisisNotificationRequests.IsNullOrEmpty()) return;
            foreach (var requestPair in CrisisNotificationRequests)
            {
                if (requestPair.Value != null)
                {
                    requestPair.Value.Unregister(ExecuteCrisisNotification);
                }
            }
            CrisisNotificationRequests.Clear();
        }

        /// <summary>
        /// Pending crisis events are unregistered only when the game controller allows it. Every
        /// table is then cleared and set to null, so the instance cannot be used after this.
        /// </summary>
        public override void OnDestroy()
        {
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                ClearCrisisNotificationRequests();
            }
            
            base.OnDestroy();
            _NeedsAssetsByID?.Clear();
            _NeedsAssetsByID = null;

            _ActivitiesByID?.Clear();
            _ActivitiesByID = null;
            
            _ActivitiesFulfillmentsByID?.Clear();
            _ActivitiesFulfillmentsByID = null;

            _StatusesDataByID?.Clear();
            _StatusesDataByID = null;
            
            _StatusesDataByCategory?.Clear();
            _StatusesDataByCategory = null;
            
            _ExpeditionDailyActivities?.Clear();
            _ExpeditionDailyActivities = null;

            _StatusesAffectingUnrest?.Clear();
            _StatusesAffectingUnrest = null;
            
            _NonSerializedCitizensNeedEffectsHistory?.Clear();
            _NonSerializedCitizensNeedEffectsHistory = null;

            _NonSerializedFulfillmentModificators?.Clear();
            _NonSerializedFulfillmentModificators = null;

            _NonSerializedNeedsFulfilledByResourceId?.Clear();
            _NonSerializedNeedsFulfilledByResourceId = null;
            
            CrisisNotificationRequests?.Clear();
            CrisisNotificationRequests = null;
        }
        
        /// <summary>
        /// After a load, pending crisis requests are dropped and the resource-to-needs map is
        /// rebuilt if it is empty. Each need asset refreshes its cached data, and each fulfillment
        /// receives OnGameLoaded.
        /// </summary>
        public void OnGameLoaded()
        {
            ClearCrisisNotificationRequests();
            SetCollectionNeedsFulfilledByResources();
            
            foreach(var pair in _NeedsAssetsByID)
            {
                pair.Value.RefreshCachedData();
            }
            
            foreach (var fulfillmentByResourceId in _ActivitiesFulfillmentsByID)
            {
                fulfillmentByResourceId.Value.OnGameLoaded();
            }
        }
        
        #endregion
    }
}
