/*
 * Turns the configured resource asset set into runtime resource objects keyed by ID, then serves
 * as the single entry point for checking, reserving, taking, adding and capping those amounts.
 * Initialize must run before the other calls, because it fills RuntimeState.ResourceById, and
 * every lookup here goes through that dictionary. Each runtime resource's increase, decrease and
 * change events are relayed to the state object, so listeners subscribe there rather than to
 * individual resources. The manager also sorts resources into human, tech and tribe-template
 * kinds, resolving template IDs to a concrete tribe. It can re-import the resource and category
 * asset sets from their worksheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Citizens;
using PC.Logistics;
using PC.Scenarios;
using PC.TechTree;
using Sirenix.Utilities;
using UnityEngine;
using UnityQuickSheet;
using IXRANEX;
using Zenject;

namespace PC {
    
/// <summary>
/// Created as an asset through the Unity asset menu; the per-game data lives in RuntimeState, not
/// in the serialized fields.
/// </summary>
[CreateAssetMenu(fileName = "ResourceManager", menuName = "PC/Resource Manager")]
public class PCResourceManager : PCManagerWithState<PCResourceManagerState>, IModableManager {
    #region Types

    /// <summary>
    /// Parsed case-insensitively from the third underscore-separated segment of a tribe-template
    /// resource ID; it decides how TryParseTribeTemplateResource picks the tribe.
    /// </summary>
    public enum TribeTemplateGroupType {
        Preferred,
        Smallest,
        Largest,
        IdeologyClose,
        IdeologyDistant,
        IdeologyFar,
        Choice,
    }
    /// <summary>
    /// Parsed from the second segment of a tribe-template resource ID and handed back to the caller
    /// unchanged.
    /// </summary>
    public enum TribeTemplateRevealType {
        Uncover,
        Scavenge,
        Instant,
    }
    #endregion
    #region Fields

    /// <summary>
    /// Preset tribes all map to this one shared resource in TryGetHumanResource, and
    /// IsHumanResource counts it as human even though no tribe matches it.
    /// </summary>
    public const string ResourceID_Tribe_AnyPreset = "Tribe_AnyPreset";
    public const string ResourceID_Medications     = "Medications";

    /// <summary>
    /// Lazily filled by Instance and cleared on game start, so a reference left over from an
    /// earlier play session is not reused.
    /// </summary>
    private static PCResourceManager _Instance = null;
    
    [Inject]
    private PCDefaults Defaults;
    [Inject]
    private PCScenarioManager ScenariosManager;
    [Inject]
    private PCCitizenManager CitizensManager;
    [Inject]
    private PCTechTreeManager TechTreeManager;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    static void ResetStaticFieldsOnGameStart() {
        _Instance = null;
    }
    public static PCResourceManager Instance {
        get {
            // Unity's overloaded null check also treats a destroyed object as missing.
            // FindObjectsOfTypeAll also finds loaded assets, so it sees this ScriptableObject even
            // when no scene object references it.
            if (!_Instance) {
                _Instance = UnityEngine.Resources.FindObjectsOfTypeAll<PCResourceManager>().FirstOrDefault();
            }
            return _Instance;
        }
    }

    [UnityEngine.SerializeField]
    protected string               AssetPath             = "Assets/SO/GameResources";
    [SerializeField]
    private         ResourceCategoriesAssets CategoriesAssets;

    [field: SerializeField]
    public PCResourceAssetSet ResourceAssetSet { get; private set; }
    #endregion
    #region Methods

    public override List<VMAbstractAssetSet> GetAssetSets() {
        return new List<VMAbstractAssetSet> {
            ResourceAssetSet,
            CategoriesAssets.CategoryAssetSet
        };
    }

    [field: SerializeField]
    public PCResourceAsset TribeChoiceTemplate { get; private set; }
    [UnityEngine.SerializeField]
    public PCResourceAsset RadioBatteryResourceAsset { get; private set; }

    /// <summary>
    /// Builds a new list on every access, so callers get a snapshot that does not follow later
    /// changes to the dictionary.
    /// </summary>
    public List<PCResource>         RuntimeStateList => RuntimeState.ResourceById.Values.ToList();
    public PCDataGameResourcesSheet    GameResources => ResourceAssetSet.Data;
    public ResourceCategoriesAssets ResourceCategoriesAssets => CategoriesAssets;

    /// <summary>
    /// Priority is the asset's position in the set: the first asset gets 0 and the third gets 2.
    /// Scenario starting amounts are applied before RebindEvents runs, so those initial changes do
    /// not reach the state's listeners.
    /// </summary>
    public void Initialize() {
        int priority = 0;
        foreach (var resAsset in ResourceAssetSet.GetAssets()) {
            var runtimeRes = GenericFactory.Create<PCResource>(RuntimeState);
            runtimeRes.name = resAsset.name;
            runtimeRes.Initialize(resAsset, priority);
            if (ScenariosManager.ScenarioToRun) {
                if (ScenariosManager.ScenarioToRun.InitialResources.TryGetValue(runtimeRes.GetId(), out var initialAmount)) {
                    runtimeRes.ChangeResourceValue(initialAmount);
                }
            }

            // With duplicate IDs the first runtime object is kept and later ones are dropped,
            // though priority still advances for them.
            if (!RuntimeState.ResourceById.ContainsKey(runtimeRes.GetId())) {
                RuntimeState.ResourceById.Add(runtimeRes.GetId(), runtimeRes);
            }

            ++priority;
        }
        // A second pass is needed because a complementary resource may appear later in the asset
        // order and only exists in the dictionary once the first loop ends.
        foreach (var resAsset in ResourceAssetSet.GetAssets()) {
            if (!string.IsNullOrEmpty(resAsset.Data.NeedComplementaryResourceID)) {
                RuntimeState.ResourceById.Get(resAsset.Data.ID).SetNeedComplementaryResource(RuntimeState.ResourceById.Get(resAsset.Data.NeedComplementaryResourceID));
            }
        }

        RebindEvents();

        // Called last, so the state sees a fully built dictionary with events already bound.
        GetState().Initialize(this);
    }

    /// <summary>
    /// Each handler is removed before it is added, because removing an absent handler does nothing.
    /// Repeated calls, for example after the state is reloaded, therefore leave exactly one
    /// subscription per resource.
    /// </summary>
    public void RebindEvents() {
        foreach (var r in RuntimeState.ResourceById.Values) {
            r.ValueIncreased -= OnResourceValueIncreased;
            r.ValueDecreased -= OnResourceValueDecreased;
            r.ValueChanged   -= OnResourceValueChanged;

            r.ValueIncreased += OnResourceValueIncreased;
            r.ValueDecreased += OnResourceValueDecreased;
            r.ValueChanged   += OnResourceValueChanged;
        }
    }

    private void OnResourceValueIncreased(PCResource resource) {
        RuntimeState.InvokeResourceValueIncreased(resource);
    }

    private void OnResourceValueDecreased(PCResource resource) {
        RuntimeState.InvokeResourceValueDecreased(resource);
    }

    private void OnResourceValueChanged(PCResource resource) {
        RuntimeState.InvokeResourceValueChanged(resource);
    }

    /// <summary>
    /// Handlers are detached before the state object is destroyed so resources no longer call into
    /// it.
    /// </summary>
    public void Reset() {
        if (RuntimeState) {
            foreach (var r in RuntimeState.ResourceById.Values) {
                r.ValueIncreased -= OnResourceValueIncreased;
                r.ValueDecreased -= OnResourceValueDecreased;
                r.ValueChanged   -= OnResourceValueChanged;
            }
            DestroyImmediate(RuntimeState);
        }
        RuntimeState = null;
    }

    /// <summary> chechs is dict contains necessary resources amount to construct </summary>
    public bool HaveResources(PCResourceSet resourceSet, int indexOfObjectToBuild = -1) {
        return HaveResources(resourceSet.GetValueByResourceData(), indexOfObjectToBuild);
    }
    /// <summary>
    /// The multiplier scales the cost for the n-th copy: an index of -1 or 0 gives m = 1, and index
    /// 2 gives m = 3. A cost of 5 then needs 15 unreserved units. Reserved amounts are excluded
    /// from the comparison, and an empty set always passes.
    /// </summary>
    public bool HaveResources(ValueByResourceData valueByResourceData, int indexOfObjectToBuild=-1) {
        
        int m = 1;
        if (indexOfObjectToBuild >= 0)
        {
            m += indexOfObjectToBuild;
        }

        foreach (var resource in valueByResourceData) {
            if (resource.Key.GetResourceValueWithoutReserved() < resource.Value*m) {
                return false;
            }
        }

        return true;
    }
    
    
    /// <summary>
    /// Every key of the first set must be present in the second with at least the same value. Extra
    /// keys in the second set are ignored, and an empty first set returns true.
    /// </summary>
    public bool HaveAllResourcesInOtherSet(ValueByResourceData valueByResourceData, ValueByResourceData valueByResourceToCompare)
    {
        foreach (var kvp in valueByResourceData)
        {
            if (!valueByResourceToCompare.ContainsKey(kvp.Key) || valueByResourceToCompare[kvp.Key] < kvp.Value)
            {
                return false;
            }
        }

        return true;
    }
    
    public List<PCResourceAsset> GetAllResourceAssetsByIds(PCResourceSet resourceNeed)
    {
        var resources = resourceNeed.GetResourcesArray();
        return GetAllResourceAssetsByIds(resources);
    }

    public PCResource GetResource(string resourceId) {
        return RuntimeState.ResourceById.Get(resourceId);
    }

    /// <summary>
    /// Each key is mapped by ID to the manager's own runtime instance, so a set built from other
    /// PCResource objects still reserves on the live ones.
    /// </summary>
    public void ReserveResources(PCResourceSet resourceSet) {
        foreach (var resourceToValue in resourceSet.ValueByResource) {
            GetResource(resourceToValue.Key.GetId())
               .Reserve(resourceToValue.Value);
        }
    }

    public void UnreserveResources(PCResourceSet resourceSet) {
        foreach (var resourceToValue in resourceSet.ValueByResource) {
            GetResource(resourceToValue.Key.GetId())
               .Unreserve(resourceToValue.Value);
        }
    }

    /// <summary>
    /// Subtracts every entry without checking availability itself; HaveResources is the check that
    /// accounts for reserved amounts.
    /// </summary>
    public void TakeResources(PCResourceSet resSet, Tuple<string, string> additionalInfoData = null) {
        if (resSet == null) {
            Debug.LogWarning("Given resource set doesn't exist!");
            return;
        }

        foreach (var resourceToValue in resSet.ValueByResource) {
            GetResource(resourceToValue.Key.GetId()).ChangeResourceValue(-resourceToValue.Value, additionalInfoData);
        }
    }

    public void TakeResources(string resourceId, int value, float ratio = 1f) {
        if (resourceId.IsNullOrEmpty()) {
            Debug.LogWarning("Given resource Id is NullOrEmpty!");
            return;
        }
        
        // Rounding the negative product upward moves it toward zero. For example, value 5 with
        // ratio 0.5 gives -2.5, which ceils to -2, so only 2 units are taken.
        GetResource(resourceId).ChangeResourceValue(Mathf.CeilToInt(-value*ratio));
    }
    
    /// <summary>
    /// Human resources are skipped entirely. Other amounts are ceil(value * ratio), so 3 at ratio
    /// 0.5 adds 2.
    /// </summary>
    public void AddResources(PCResourceSet resSet, float ratio = 1f, Tuple<string, string> additionalInfoData = null, bool useLimit = false) {
        if (resSet == null) {
            Debug.LogWarning("Given resource set doesn't exist!");
            return;
        }

        foreach (var resourceToValue in resSet.ValueByResource) {
            if (IsHumanResource(resourceToValue.Key, out _)) {
                continue;
            }

            var res = GetResource(resourceToValue.Key.GetId());
            int amount = Mathf.CeilToInt(resourceToValue.Value * ratio);
            
            // With a limit of 100, a current value of 95 and an amount of 10, only 5 is added.
            // Negative amounts are not capped.
            if (useLimit && amount > 0) {
                amount = Mathf.Min(amount, res.ResourceLimit - res.GetResourceValue());
                // Абортим на первом же ресурсе, так как в данном случае логика сводится к сбору фиксированного
                // количества (например, постройка по списку выбранных ресурсов), а не к увеличению до предела.
                if (amount <= 0) {
                    // Leaving the loop here means later entries in the set are not added at all,
                    // not just the full one.
                    break;
                }
            }
            
            res.ChangeResourceValue(amount, additionalInfoData);
        }
    }

    public void AddResource(string resourceId, int value, Tuple<string, string> additionalInfoData = null) {
        RuntimeState.ResourceById[resourceId].ChangeResourceValue(value, additionalInfoData);
    }

    /// <summary>
    /// Returns -1 for an unknown ID, so it can be told apart from a resource that holds zero.
    /// </summary>
    public int GetResourceAmount(string id) {
        if (RuntimeState.ResourceById.ContainsKey(id)) {
            return RuntimeState.ResourceById[id].GetResourceValue();
        }

        return -1;
    }

    /// <summary>
    /// Non-positive tiers are ignored. Otherwise every resource's limit grows, and a single
    /// limits-changed event follows the whole loop.
    /// </summary>
    public void IncreaseResourcesLimit(int storageTier) {
        if (storageTier <= 0) {
            return;
        }
        
        foreach (var keyValue in GetState().ResourceById) {
            keyValue.Value.AddLimit(storageTier);
        }

        GetState().InvokeResourcesLimitsChanged();
    }

    /// <summary>
    /// With the default AssetPath, ID "Wood" gives "Assets/SO/GameResources/PCResourceWood.asset".
    /// </summary>
    private string GetResourcePath(PCDataGameResourcesTuple data) {
        return AssetPath + "/PCResource" + data.ID + ".asset";
    }

    /// <summary>
    /// This mirrors IncreaseResourcesLimit: tiers of zero or less are ignored, and one event is
    /// raised after every limit has been lowered.
    /// </summary>
    public void DecreaseResourcesLimit(int storageTier) {
        if (storageTier <= 0) {
            return;
        }
        
        foreach (var keyValue in GetState().ResourceById) {
            keyValue.Value.RemoveLimit(storageTier);
        }

        GetState().InvokeResourcesLimitsChanged();
    }
    
    
    /// <summary>
    /// Room is limit minus (current value + incoming), clamped at 0. With limit 50, value 30 and
    /// incoming 15, availableCount is 5 and the result is true. With incoming 25 it is 0 and false.
    /// Human and limit-ignoring resources report int.MaxValue.
    /// </summary>
    public bool CanGatherMoreResource(PCResource resource, out int availableCount) {
        if (IsHumanResource(resource, out _) || resource.Asset.Data.IgnoreStorageLimit) {
            availableCount = int.MaxValue;
            return true;
        }

        availableCount = Mathf.Max(0, resource.ResourceLimit - (resource.GetResourceValue() + resource.IncomingValue));
        return availableCount > 0;
    }

    /// <summary>
    /// Entries whose value is zero or less are skipped in both modes. When allRequired is true
    /// every remaining entry needs room, and an empty set gives true. Otherwise one entry with room
    /// is enough, and an empty set gives false.
    /// </summary>
    public bool CanGatherMoreResources(PCResourceSet resourceSet, bool allRequired = true) {
        if (allRequired) {
            foreach (var pair in resourceSet.ValueByResource) {
                if (pair.Value > 0 && !CanGatherMoreResource(pair.Key, out _)) {
                    return false;
                }
            }
            return true;
        }
        else {
            foreach (var pair in resourceSet.ValueByResource) {
                if (pair.Value > 0 && CanGatherMoreResource(pair.Key, out _)) {
                    return true;
                }
            }
            return false;
        }
    }

    public bool TryGetResource(string id, out PCResource resource) {
        return RuntimeState.ResourceById.TryGetValue(id, out resource);
    }

    public bool ContainsResource(PCResource resource) {
        return RuntimeState.ResourceById.ContainsKey(resource.GetId());
    }

    public List<PCResourceAsset> GetAllResourceAssets() {
        return ResourceAssetSet.GetAssets();
    }

    /// <summary>
    /// Resources that have no matching asset are silently left out, so the list can be shorter than
    /// the input.
    /// </summary>
    public List<PCResourceAsset> GetAllResourceAssetsByIds(params PCResource[] resources) {
        var resourceAssets = new List<PCResourceAsset>();
        foreach (var res in resources) {
            var resourceAsset = GetResourceAssetById(res.GetId());
            if (resourceAsset) {
                resourceAssets.Add(resourceAsset);
            }
        }
        return resourceAssets;
    }

    public PCResourceAsset GetResourceAssetById(string resourcesId) {
        // Linear scan with a case-sensitive ID match; it returns null when nothing matches.
        return ResourceAssetSet.GetAssets().FirstOrDefault(a => a.Data.ID.Equals(resourcesId));
    }

    public void AddResourcesForDebugPurpose(int amount, bool onlyUnlocked = false) {
        foreach (var runtimeRes in RuntimeState.ResourceById.Values) {
            // When onlyUnlocked is false every resource is changed; when it is true only unlocked
            // ones are.
            if (onlyUnlocked && !runtimeRes.IsLocked() || !onlyUnlocked) {
                runtimeRes.ChangeResourceValue(amount);
            }
        }
    }

    public bool AddResourcesForDebugPurpose(string resourceId, int amount) {
        // The ID match ignores case, unlike GetResource, and only the first matching entry is
        // changed. The result is false when there is no match.
        if (RuntimeState.ResourceById.Any(pair => {
            return pair.Key.IsEqualIgnoringCase(resourceId);
        })) {
            RuntimeState.ResourceById.First(pair => {
                return pair.Key.IsEqualIgnoringCase(resourceId);
            }).Value.ChangeResourceValue(amount);
            return true;
        }

        return false;
    }
    
    public bool SetResourceTo(string resourceId, int amount) {
        // Uses the same case-insensitive first-match rule as AddResourcesForDebugPurpose, but
        // assigns the amount instead of adding it.
        if (RuntimeState.ResourceById.Any(pair => {
            return pair.Key.IsEqualIgnoringCase(resourceId);
        })) {
            RuntimeState.ResourceById.First(pair => {
                return pair.Key.IsEqualIgnoringCase(resourceId);
            }).Value.SetResourceValue(amount);
            return true;
        }

        return false;
    }

    public void SetAllTo(int amount) {
        RuntimeState.ResourceById.Values.ForEach(a => {
            a.SetResourceValue(amount);
        });
    }

    public PCResourceUiCategoryAsset GetCategory(string category) {
        return CategoriesAssets.GetCategory(category);
    }

    public ResourceCategoriesAssets GetCategoriesAssets() {
        return CategoriesAssets;
    }

    /// <summary>
    /// A tribe is reported only when the resource is in the human category and some tribe's asset
    /// ID equals the resource's ID. The tribe-choice template and the any-preset resource still
    /// return true, with tribe left null.
    /// </summary>
    public bool IsHumanResource(PCResource resource, out PCCitizenTribe tribe) {
        tribe = null;
        if (resource.Category == ResourceCategoriesAssets.HumanResourceCategory) {
            var tribes = CitizensManager.GetTribes();
            
            for (int i = 0; i < tribes.Count; i++) {
                var currentTribe = tribes[i];
                if (currentTribe.Asset.Data.ID == resource.Asset.Data.ID) {
                    tribe = currentTribe;
                    break;
                }
            }
        }

        // NOTE: Это разделение нужно, что бы гарантированно отделять ресурсы с человечками от ресурсов с техами
        return
            tribe != null ||
            resource.Asset.Data.ID == TribeChoiceTemplate.Data.ID ||
            resource.Asset.Data.ID == ResourceID_Tribe_AnyPreset;
    }

    public bool TryGetHumanResource(PCCitizenTribe tribe, out PCResource resource) {
        // Preset tribes share one resource. The result converts the found object to bool, so it is
        // false when the ID is missing.
        var id = tribe.IsPreset ? ResourceID_Tribe_AnyPreset : tribe.Asset.Data.ID;
        
        RuntimeState.ResourceById.TryGetValue(id, out resource);

        return resource;
    }

    public bool IsTechResource(PCResource resource, out PCTechTreePerk perk) {
        perk = null;
        // Only tech-category resources are looked up, and a missing perk is logged as an error.
        // The result is true only when a perk was found.
        if (resource.Category == ResourceCategoriesAssets.TechResourceCategory) {
            perk = TechTreeManager.GetPerkById(resource.Asset.Data.ID);
            if (!perk) {
                Debug.LogError($"Perk is not defined [{resource.Asset.Data.ID}]");
            }
        }

        return perk;
    }

    public bool TryParseTribeTemplateResource(PCResource resource, PCCitizenTribe chosenTribe, out PCCitizenTribe tribe, out TribeTemplateRevealType revealType) {
        // Returns the default tribe's relations. Once the community is full (active count ≥
        // MaxTribesInCommunity), only active tribes qualify; before that, only tribes not yet
        // active do.
        List<KeyValuePair<PCCitizenTribe, PCCitizenTribeRelation>> GetRelationsForIdeologyTemplate() {
            var rels               = CitizensManager.GetDefaultTribe().GetRelations();
            var activeTribes       = CitizensManager.GetActiveTribes();
            
            if (CitizensManager.GetActiveTribes().Count >= Defaults.Data.MaxTribesInCommunity) {
                return rels.Where(r => activeTribes.Contains(r.Key)).ToList();
            }
            else {
                return rels.Where(r => !activeTribes.Contains(r.Key)).ToList();
            }
        }

        // Close means a difference of at most 2, Distant means above 2 up to 4, and Far means
        // above 4. A random tribe is picked from the band. An empty band falls back along a chain
        // that depends on the first band: Close→Distant→Far, Distant→Far→Close, Far→Distant→Close.
        // When the chain ends with no match, the default tribe is returned, so the recursion
        // always stops.
        PCCitizenTribe GetTribeByIdeologyDifference(TribeTemplateGroupType srcType, TribeTemplateGroupType targetType, List<KeyValuePair<PCCitizenTribe, PCCitizenTribeRelation>> relations) {
            List<KeyValuePair<PCCitizenTribe, PCCitizenTribeRelation>> filteredTribes = null;
            switch (targetType) {
                case TribeTemplateGroupType.IdeologyClose: {
                    filteredTribes = relations.Where(r => r.Value.LastIdeologyDifference               <= 2).ToList();
                    break;
                }

                case TribeTemplateGroupType.IdeologyDistant: {
                    filteredTribes = relations.Where(r => r.Value.LastIdeologyDifference > 2 && !(r.Value.LastIdeologyDifference > 4)).ToList();
                    break;
                }

                case TribeTemplateGroupType.IdeologyFar: {
                    filteredTribes = relations.Where(r => r.Value.LastIdeologyDifference > 4).ToList();
                    break;
                }
            }

            if (filteredTribes != null && filteredTribes.Count > 0) {
                return filteredTribes.GetRandomElement().Key;
            }

            switch (srcType) {
                case TribeTemplateGroupType.IdeologyClose: {
                    switch (targetType) {
                        case TribeTemplateGroupType.IdeologyClose: {
                            return GetTribeByIdeologyDifference(srcType, TribeTemplateGroupType.IdeologyDistant, relations);
                        }
                        case TribeTemplateGroupType.IdeologyDistant: {
                            return GetTribeByIdeologyDifference(srcType, TribeTemplateGroupType.IdeologyFar, relations);
                        }
                    }

                    break;
                }

                case TribeTemplateGroupType.IdeologyDistant: {
                    switch (targetType) {
                        case TribeTemplateGroupType.IdeologyDistant: {
                            return GetTribeByIdeologyDifference(srcType, TribeTemplateGroupType.IdeologyFar, relations);
                        }
                        case TribeTemplateGroupType.IdeologyFar: {
                            return GetTribeByIdeologyDifference(srcType, TribeTemplateGroupType.IdeologyClose, relations);
                        }
                    }

                    break;
                }

                case TribeTemplateGroupType.IdeologyFar: {
                    switch (targetType) {
                        case TribeTemplateGroupType.IdeologyDistant: {
                            return GetTribeByIdeologyDifference(srcType, TribeTemplateGroupType.IdeologyClose, relations);
                        }
                        case TribeTemplateGroupType.IdeologyFar: {
                            return GetTribeByIdeologyDifference(srcType, TribeTemplateGroupType.IdeologyDistant, relations);
                        }
                    }

                    break;
                }
            }

            // NOTE: We should always get base tribe
            return CitizensManager.GetDefaultTribe();
        }

        // Scavenge survives only on the early exits. A failed reveal-type parse sets revealType to
        // the enum default, Uncover.
        tribe      = null;
        revealType = TribeTemplateRevealType.Scavenge;
        if (resource.Category != CategoriesAssets.TribeTemplateCategory) {
            return false;
        }

        // An ID such as "Tribe_Instant_Largest" yields reveal type Instant and group Largest.
        // Segments after the third are ignored.
        string[] split = resource.Asset.Data.ID.Split('_');
        if (split.Length < 3) {
            return false;
        }

        if (!Enum.TryParse(split[1], true, out revealType)) {
            return false;
        }

        if (!Enum.TryParse(split[2], true, out TribeTemplateGroupType targetGroup)) {
            return false;
        }

        // Largest and Smallest use a stable sort, so ties keep the order of the active list. An
        // empty active list, a null preferred tribe or a null chosenTribe makes the method return
        // false.
        switch (targetGroup) {
            case TribeTemplateGroupType.Largest: {
                tribe = CitizensManager.GetActiveTribes().OrderByDescending(t => t.Citizens.Count).FirstOrDefault();
                break;
            }

            case TribeTemplateGroupType.Smallest: {
                tribe = CitizensManager.GetActiveTribes().OrderBy(t => t.Citizens.Count).FirstOrDefault();
                break;
            }

            case TribeTemplateGroupType.Preferred: {
                tribe = CitizensManager.GetState().PreferredTribe;
                break;
            }

            case TribeTemplateGroupType.IdeologyClose:
            case TribeTemplateGroupType.IdeologyDistant:
            case TribeTemplateGroupType.IdeologyFar: {
                var relationsForValidation = GetRelationsForIdeologyTemplate();
                tribe = GetTribeByIdeologyDifference(targetGroup, targetGroup, relationsForValidation);
                break;
            }
            
            case TribeTemplateGroupType.Choice: {
                tribe = chosenTribe;
                break;
            }
        }

        return tribe;
    }
    
    public void RefreshResources() {
        // Re-imports the resource asset set, using the default refresh settings for its worksheet.
        RefreshAssetSet(GetDefaultRefreshTuple(ResourceAssetSet.Data.WorksheetName));
    }

    public void RefreshResourceCategories() {
        RefreshAssetSet(GetDefaultRefreshTuple(CategoriesAssets.CategoryAssetSet.Data.WorksheetName));
    }

    /// <summary>
    /// These helpers add a fixed amount to every resource regardless of lock state.
    /// </summary>
    private void AddManyResources() {
        AddResourcesForDebugPurpose(100000);
    }

    public void AddSomeResources() {
        AddResourcesForDebugPurpose(10);
    }

    public void AddTonnesOfResources() {
        AddResourcesForDebugPurpose(99999);
    }

    /// <summary>
    /// Passed as the path callback for refreshing assets; each data row becomes one asset file
    /// named from its ID.
    /// </summary>
    private string GetResourceAssetPath<T>(T data) where T : IBaseData {
        return AssetPath + "/PCResource" + data.ID + ".asset";
    }

    /// <summary>
    /// Each set is refreshed only when ShouldRefreshAssetSet lists its worksheet, and each gets its
    /// own additive flag. The resource set is refreshed twice: first without a path builder or
    /// default tuple, then with both. Each pass that succeeds writes its own log line.
    /// </summary>
    public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive) {
        if (ResourceAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, ResourceAssetSet.Data.WorksheetName, out bool isAdditive)) {
            if (ResourceAssetSet.RefreshDataSetWithAssets(null, null, isAdditive)) {
                Debug.Log("Refresh successful!!!");
            }

            if (ResourceAssetSet.RefreshDataSetWithAssets(GetResourceAssetPath, ResourceAssetSet.DefaultAssetTuple, isAdditive)) {
                Debug.Log("Refresh successful!!!");
            }
        }
        
        if (CategoriesAssets && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CategoriesAssets.CategoryAssetSet.Data.WorksheetName, out bool isAdditiveCat)) {
            CategoriesAssets.RefreshAssets(isAdditiveCat);
        }
    }
    #endregion
}
}
