/*
 * Holds a Unity asset's citizen needs data: the data sheets and asset sets for needs, activities,
 * statuses, status categories and activity fulfillments, plus a visual definition for fulfillment
 * categories. Refresh methods reload asset sets whose worksheet names appear in a request list,
 * and they clear three lazily built category lists that derive from the status category asset set.
 * Query methods read lookup dictionaries from the manager's state, which Initialize prepares. A
 * static routine applies each activity's fulfillments to citizens, and another method builds
 * localized text listing the traits that affect a status category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Extensions;
using PC.Traits;
using PC.UI;
using UnityEngine;

namespace PC.Citizens.Needs
{
    /// <summary>
    /// The asset menu attribute lets an instance of this manager be created as an asset from the
    /// Unity editor.
    /// </summary>
    [CreateAssetMenu(fileName = "PCCitizenNeedsDataManager", menuName = "PC/Citizen/Needs/NeedsDataManager")]
    public class PCCitizenNeedsDataManager : PCManagerWithState<PCCitizenNeedsDataManagerState>, IModableManager
    {
        #region Settings
        
        public enum ETribeFulfillmentPreferenceType
        {
            Like,
            Dislike,
            Blocked,
            Tolerable
        }
        #endregion
        
        #region SheetsByAssetSets

        [field: SerializeField]
        public PCDataNeedsWorkplaceSheetSheet NeedsSheet { get; private set; }
        [field: SerializeField]
        public PCDataCitizenActivitiesSheet ActivitiesSheet { get; private set; }
        [field: SerializeField]
        public PCDataActivitiesFulfillmentsSheet ActivitiesFulfillmentsSheet { get; private set; }
        [field: SerializeField]
        public PCDataCitizenStatusesSheet StatusesSheet { get; private set; }
        [field: SerializeField]
        public PCDataCitizenStatusesCategoriesSheet StatusesCategoriesSheet { get; private set; }
        
        [field: SerializeField]
        public PCCitizenNeedAssetSet NeedAssetSet { get; private set; }
        [field: SerializeField]
        public PCCitizenActivityAssetSet ActivityAssetSet { get; private set; }
        [field: SerializeField]
        public PCCitizenStatusAssetSet StatusAssetSet { get; private set; }
        [field: SerializeField]
        public PCCitizenStatusCategoriesAssetSet StatusCategoriesAssetSet { get; private set; }
        [field: SerializeField]
        public PCCitizenActivitiesFulfillmentAssetSet ActivitiesFulfillmentAssetSet { get; private set; }

        [field: SerializeField]
        public PCUICitizenNeedsVisualDefinition CitizenNeedsVisualDefinition { get; private set; }
        /// <summary>
        /// Only the five asset sets are returned, in a fixed order; the sheets and the visual
        /// definition are not part of this list.
        /// </summary>
        public override List<IXRANEX.VMAbstractAssetSet> GetAssetSets()
        {

            return new List<IXRANEX.VMAbstractAssetSet>()
            {
                NeedAssetSet,
                ActivityAssetSet,
                StatusAssetSet,
                StatusCategoriesAssetSet,
                ActivitiesFulfillmentAssetSet,
            };
        }
        
        #endregion
        
        #region Fields

        #region Cached Fields Visible For Inspector
        [field: SerializeField]
        public bool FiltersOnlyForShackOrShelters { get; private set; }
        #endregion

        #region Cached Fields Hidden For Inspector

        /// <summary>
        /// A null cache means the list has not been built yet. The getters fill these on first use,
        /// and ClearCache empties them so they are rebuilt from current assets.
        /// </summary>
        [NonSerialized]
        private List<PCCitizenStatusCategoryAsset> CachedListOfCategoriesForFilterView;
        [NonSerialized]
        private List<PCCitizenStatusCategoryAsset> CachedListOfCategoriesWithHighNeed;
        [NonSerialized]
        private List<PCCitizenStatusCategoryAsset> CachedListOfCategoriesWithoutHighNeed;
        
        
        #endregion

        #region Const and ReadOnly Fields

        /// <summary>
        /// Together with the suffixes this forms localization keys: for a category X, the name key
        /// is "TOOLTIPDESCRIPTIONS/Building_NeedFulfillment_X_Name" and the description key ends in
        /// "_Description".
        /// </summary>
        private const string tooltipNeedKeyPrefix = "TOOLTIPDESCRIPTIONS/Building_NeedFulfillment_";
        private const string tooltipNeedDescriptionKeySuffix = "_Description";
        private const string tooltipNeedNameKeySuffix = "_Name";
        public const string BeingExiledStatusID = "BeingExiled";

        #endregion
        
        #endregion

        #region Init Refresh And Other Methods
        /// <summary>
        /// The caches are cleared first so no list built from an earlier session survives, and the
        /// parent is set before the state is initialized.
        /// </summary>
        public void Initialize(IXRANEX.VMScriptableObject parent)
        {
            ClearCache();
            SetParent(parent);
            GetState().Initialize();
        }

        private void ClearCache()
        {
            CachedListOfCategoriesForFilterView = null;
            CachedListOfCategoriesWithHighNeed = null;
            CachedListOfCategoriesWithoutHighNeed = null;
        }

        /// <summary>
        /// Each call below passes a single worksheet name, so RefreshAssetSet runs five times. Each
        /// run clears the caches and refreshes only the set whose worksheet matches.
        /// </summary>
        public void RefreshAll()
        {
            RefreshNeedAssetSet();
            RefreshActivitiesFulfillmentAssetSet();
            RefreshStatusAssetSet();
            RefreshStatusesCategoriesAssetSet();
            RefreshActivities();
        }
        
        public void RefreshNeedAssetSet()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(NeedAssetSet.Data.WorksheetName));
        }
        public void RefreshActivitiesFulfillmentAssetSet()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(ActivitiesFulfillmentAssetSet.Data.WorksheetName));
        }
        public void RefreshStatusAssetSet()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(StatusAssetSet.Data.WorksheetName));
        }
        public void RefreshStatusesCategoriesAssetSet()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(StatusCategoriesAssetSet.Data.WorksheetName));
        }
        public void RefreshActivities()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(ActivityAssetSet.Data.WorksheetName));    
        }
        
        /// <summary>
        /// The caches are cleared before reloading because the cached category lists are built from
        /// StatusCategoriesAssetSet. For each set, an unassigned Unity object converts to false and
        /// is skipped. ShouldRefreshAssetSet decides from the request list whether that worksheet
        /// is included and returns the additive flag used for the reload. The checks are
        /// independent, so a failed or skipped set does not stop the others, and a success message
        /// is logged only when the reload reports success.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            ClearCache();
            if (NeedAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, NeedAssetSet.Data.WorksheetName, out var isNeedDataAdditive) 
                && NeedAssetSet.RefreshDataSetWithAssets(isAdditive: isNeedDataAdditive))
                Debug.Log("PCCitizenNeedsDataManager.RefreshNeedAssetSet: Refresh successful!!!");
            
            if (ActivitiesFulfillmentAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, ActivitiesFulfillmentAssetSet.Data.WorksheetName, out var isRefreshAdditive) 
                && ActivitiesFulfillmentAssetSet.RefreshDataSetWithAssets(isAdditive: isRefreshAdditive))
                Debug.Log("PCCitizenNeedsDataManager.RefreshActivitiesFulfillmentAssetSet: Refresh successful!!!");
            
            if (StatusAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, StatusAssetSet.Data.WorksheetName, out var isStatusDataAdditive) 
                && StatusAssetSet.RefreshDataSetWithAssets(isAdditive: isStatusDataAdditive))
                Debug.Log("PCCitizenNeedsDataManager.RefreshStatusAssetSet: Refresh successful!!!");
            
            if (StatusCategoriesAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, StatusCategoriesAssetSet.Data.WorksheetName, out var isStatusCategoriesDataAdditive) 
                && StatusCategoriesAssetSet.RefreshDataSetWithAssets(isAdditive: isStatusCategoriesDataAdditive))
                Debug.Log("PCCitizenNeedsDataManager.StatusCategoriesAssetSet: Refresh successful!!!");
            
            if (ActivityAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, ActivityAssetSet.Data.WorksheetName, out var isActivityDataAdditive) 
                && ActivityAssetSet.RefreshDataSetWithAssets(isAdditive: isActivityDataAdditive))
                Debug.Log("PCCitizenNeedsDataManager.RefreshActivities: Refresh successful!!!");
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns default when the category has no entry or its collection is empty.
        /// </summary>
        public PCCitizenStatusInstance GetFirstStatusInstanceByCategory(PCCitizenStatusCategoryAsset category)
        {
            var statusInstance = default(PCCitizenStatusInstance);
            if (GetState().StatusesDataByCategory.TryGetValue(category, out var instances))
                statusInstance = instances.FirstOrDefault();
            return statusInstance;
        }
        
        /// <summary>
        /// Returns default when the ID is not in the state's dictionary.
        /// </summary>
        public PCCitizenStatusInstance GetStatusInstanceByID(string id)
        {
            var status = default(PCCitizenStatusInstance);
            if (GetState().StatusesDataByID.TryGetValue(id, out var instance))
                status = instance;
            return status;
        }
        
        /// <summary>
        /// Projects each instance to its Data tuple and returns a new list. A missing category is
        /// logged as an error by GetStatusInstancesByCategory and gives an empty list.
        /// </summary>
        public IReadOnlyList<PCDataCitizenStatusesTuple> GetStatusTuplesByCategory(PCCitizenStatusCategoryAsset category)
        {
            return GetStatusInstancesByCategory(category).Select(instance => instance.Data).ToList();
        }

        /// <summary>
        /// On a hit, the state's stored collection is returned directly. On a miss, an error is
        /// logged and a fresh empty list is returned, so callers never receive null.
        /// </summary>
        public IReadOnlyList<PCCitizenStatusInstance> GetStatusInstancesByCategory(PCCitizenStatusCategoryAsset category)
        {
            if (GetState().StatusesDataByCategory.TryGetValue(category, out var statuses))
                return statuses;
            
            Debug.LogError("There is no statuses for category: " + category);
            return new List<PCCitizenStatusInstance>();
        }

        /// <summary>
        /// Unknown need IDs give an empty string rather than null.
        /// </summary>
        public string GetNeedName(string needId)
        {
            if (!GetState().NeedsAssetsByID.TryGetValue(needId, out var need))
                return string.Empty;
            
            return need.Data.Name;
        }
        
        /// <summary>
        /// Unlike GetFirstStatusInstanceByCategory, this scans every status in the ID dictionary
        /// and returns the first whose CategoryAsset matches, in dictionary enumeration order, or
        /// default if none does.
        /// </summary>
        public PCCitizenStatusInstance GetStatusByCategory(PCCitizenStatusCategoryAsset category)
        {
            return GetState().StatusesDataByID.Values.FirstOrDefault(s => s.CategoryAsset == category);
        }
        
        /// <summary>
        /// This is a linear search over the asset set rather than a state lookup. It returns
        /// default when no category data has the given ID.
        /// </summary>
        public PCCitizenStatusCategoryAsset GetCategoryAssetByID(string categoryId)
        {
            return StatusCategoriesAssetSet.GetAssets().FirstOrDefault(s => s.Data.ID.Equals(categoryId));
        }
        
        /// <summary>
        /// Returns null when no status has this ID, because FirstOrDefault over strings yields
        /// null.
        /// </summary>
        public string GetStatusNameByID(string statusId)
        {
            return GetState().StatusesDataByID.Values
                .Where(statusInstance => statusInstance.Data.ID == statusId)
                .Select(statusInstance => statusInstance.LocalizedName)
                .FirstOrDefault();
        }

        /// <summary>
        /// Built once from categories with HasFilter set. Later calls return the same list object
        /// until ClearCache runs.
        /// </summary>
        public IReadOnlyList<PCCitizenStatusCategoryAsset> GetNeedsStatusCategoriesForFilterView()
        {
            if (CachedListOfCategoriesForFilterView != null)
                return CachedListOfCategoriesForFilterView;

            var categories = new List<PCCitizenStatusCategoryAsset>();
            foreach (var statusCategory in StatusCategoriesAssetSet.GetAssets())
            {
                if (statusCategory.HasFilter)
                    categories.Add(statusCategory);
            }

            CachedListOfCategoriesForFilterView = categories;
            return categories;
        }
        
        /// <summary>
        /// Each value of the flag has its own cache. With the flag set, every category is included
        /// without any filtering. Without it, hidden categories and those of type Other or HighNeed
        /// are dropped. For example, given A (visible, another type), B (HighNeed) and C (hidden),
        /// false gives [A] and true gives [A, B, C].
        /// </summary>
        public IReadOnlyList<PCCitizenStatusCategoryAsset> GetNeedsStatusCategories(bool withHighNeedStatusCategory = false)
        {
            if (withHighNeedStatusCategory)
            {
                if(CachedListOfCategoriesWithHighNeed != null)
                    return CachedListOfCategoriesWithHighNeed;
            }
            else if (CachedListOfCategoriesWithoutHighNeed != null)
            {
                return CachedListOfCategoriesWithoutHighNeed;
            }
                
            var categories = new List<PCCitizenStatusCategoryAsset>();
            foreach (var statusCategory in StatusCategoriesAssetSet.GetAssets())
            {
                if(withHighNeedStatusCategory 
                   || (!statusCategory.Data.Hidden && statusCategory.Data.Type != PCDataCitizenStatusesCategoriesTuple.EType.Other && statusCategory.Data.Type != PCDataCitizenStatusesCategoriesTuple.EType.HighNeed))
                    categories.Add(statusCategory);
            }

            if (withHighNeedStatusCategory)
            {
                CachedListOfCategoriesWithHighNeed = categories;
            }
            else
            {
                CachedListOfCategoriesWithoutHighNeed = categories;
            }
            return categories;
        }

        /// <summary>
        /// Filters all fulfillments in the state on every call and returns a new list.
        /// </summary>
        public List<PCCitizenFulfillmentInstance> GetActivityFulfillmentsByCategory(PCDataActivitiesFulfillmentsTuple.ECategory category)
        {
            return GetState().ActivitiesFulfillmentsByID.Values.Where(f => f.GetCategory() == category).ToList();
        }

        /// <summary>
        /// Returns null when the visual definition has no icon for the category.
        /// </summary>
        public Sprite GetActivitiesFulfillmentCategoryIcon(PCDataActivitiesFulfillmentsTuple.ECategory category)
        {
            if (CitizenNeedsVisualDefinition.ActivitiesFulfillmentCategories.ContainsKey(category))
            {
                return CitizenNeedsVisualDefinition.ActivitiesFulfillmentCategories[category];
            }
            return null;
        }
        /// <summary>
        /// A localized name is produced only for categories present in the visual definition's map;
        /// any other category gives an empty string.
        /// </summary>
        public string GetActivitiesFulfillmentCategoryName(PCDataActivitiesFulfillmentsTuple.ECategory category)
        {
            if (CitizenNeedsVisualDefinition.ActivitiesFulfillmentCategories.ContainsKey(category))
            {
                var key = tooltipNeedKeyPrefix + category.ToString() + tooltipNeedNameKeySuffix;
                return key.GetTranslationFromId();
            }
            return "";
        }

        /// <summary>
        /// Uses the same presence check as the name lookup, with the description suffix in the key.
        /// </summary>
        public string GetActivitiesFulfillmentCategoryDescription(PCDataActivitiesFulfillmentsTuple.ECategory category)
        {
            if (CitizenNeedsVisualDefinition.ActivitiesFulfillmentCategories.ContainsKey(category))
            {
                var key = tooltipNeedKeyPrefix + category.ToString() + tooltipNeedDescriptionKeySuffix;
                return key.GetTranslationFromId();
            }
            return "";
        }
        
        /// <summary>
        /// The returned IDs are used as keys into NeedsAssetsByID by
        /// GetTraitsAffectingStatusCategoryInfo. An unknown resource gives an empty list, never
        /// null.
        /// </summary>
        public IEnumerable<string> GetNeedsFulfilledByResourceId(string resourceID)
        {
            if (!GetState().NeedsFulfilledByResourceId.TryGetValue(resourceID, out var statusesIds))
                return new List<string>();

            return statusesIds;
        }

        /// <summary>
        /// The three public overloads differ only in where ConsumeResources takes resources from:
        /// its default source, a supplying structure, or a given resource set.
        /// </summary>
        public static void DirectExecuteActivities(IEnumerable<PCCitizen> citizens, IReadOnlyCollection<PCCitizenActivityInstance> activities)
        {
            DirectExecuteActivities(citizens, activities, (fulfillment) => fulfillment.ConsumeResources());
        }
        
        public static void DirectExecuteActivities(PCStructureInstance supplySource, IEnumerable<PCCitizen> citizens, IReadOnlyCollection<PCCitizenActivityInstance> activities)
        {
            DirectExecuteActivities(citizens, activities, (fulfillment) => fulfillment.ConsumeResources(supplySource));
        }
        
        public static void DirectExecuteActivities(PCResourceSet stock, IEnumerable<PCCitizen> citizens, IReadOnlyCollection<PCCitizenActivityInstance> activities)
        {
            DirectExecuteActivities(citizens, activities, (fulfillment) => fulfillment.ConsumeResources(stock));
        }
        
        /// <summary>
        /// For each citizen and each activity, the activity's fulfillments are tried in order. The
        /// first one whose callback returns true has its needs changes applied to that citizen, and
        /// the break stops the search, so at most one fulfillment per activity runs per citizen. A
        /// null callback means the first fulfillment is always used. The callback runs once per
        /// citizen. For example, with 2 citizens and fulfillments F1 (callback false) and F2
        /// (callback true), F2's consumption is called twice and F1's check runs twice.
        /// </summary>
        private static void DirectExecuteActivities(IEnumerable<PCCitizen> citizens, IReadOnlyCollection<PCCitizenActivityInstance> activities, Func<PCCitizenFulfillmentInstance, bool> resourceCheckMethod)
        {
            foreach (var citizen in citizens)
            {
                foreach (var activity in activities)
                {
                    foreach (var fulfillment in activity.FulfillmentInstances)
                    {
                        if (resourceCheckMethod != null && !resourceCheckMethod(fulfillment))
                            continue;
                        
                        fulfillment.ExecuteNeedsChanges(citizen);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string when no trait matches. Otherwise it returns two blank lines, the
        /// localized prefix, and then one "- name" line for each matching trait. Traits come from
        /// the given tribe if one is passed, and otherwise from the state's trait manager.
        /// </summary>
        public string GetTraitsAffectingStatusCategoryInfo(PCCitizenStatusCategoryAsset category, PCCitizenTribe tribe = null)
        {
            const string tribeTraitsPrefix = LocalizationStaticKeys.CITIZEN_AffectedByTraitsPrefix;
            const string tribeTraitItemPrefix = "- ";
            
            var traitsDescription = "";
            var categoryStatuses = GetStatusInstancesByCategory(category).ToList();

            var affectingTraits = tribe
                ? tribe.TribeTraitsManager.GetAffectingTraitsByFunctionalType(PCDataTraitsTuple.EFunctionalType.SetNeedResourcesPriorityToHigh, true)
                : GetState().TraitsManager.GetActivatedTraitsByType(PCDataTraitsTuple.EFunctionalType.SetNeedResourcesPriorityToHigh, true);
            
            foreach (var traitInstance in affectingTraits) {
                // A trait's target IDs are treated as resource IDs and mapped to distinct need
                // IDs. The Where filter runs lazily and the loop body breaks on its first true
                // result, so each trait's name is appended at most once, for the first matching
                // need.
                foreach (var needId in traitInstance.TargetIDs.SelectMany(n => GetNeedsFulfilledByResourceId(n)).Distinct().ToList()
                             .Where(needId =>
                             {
                                 // Every need ID produced here must exist in NeedsAssetsByID,
                                 // because the indexer throws on a missing key.
                                 var needAsset = GetState().NeedsAssetsByID[needId];
                                 // Threshold statuses are compared as strings, using
                                 // Item2.ToString() against each category status's GetId().
                                 var needStatuses = needAsset.Data.StatusesThreshold.Select(kvp => kvp.Item2.ToString());
                                 if (categoryStatuses.Any(status => needStatuses.Contains(status.GetId()))) {
                                     // The header is written only before the first matching trait,
                                     // because the text is empty only until something has been
                                     // appended.
                                     if (traitsDescription.IsNullOrEmpty()) {
                                         traitsDescription += Environment.NewLine;
                                         traitsDescription += Environment.NewLine;
                                         traitsDescription += tribeTraitsPrefix;
                                     }
                                     traitsDescription += Environment.NewLine;
                                     traitsDescription += tribeTraitItemPrefix + traitInstance.NameKey.GetTranslationFromId();
                                     return true;
                                 }
                                 return false;
                             })) {
                    break;
                }
            }
            return traitsDescription;
        }
        #endregion
    }
}
