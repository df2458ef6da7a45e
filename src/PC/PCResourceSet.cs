/*
 * Stores resource amounts keyed by PCResource and offers arithmetic on them. ValueByResourceData
 * is the raw dictionary, with add, subtract and pruning helpers that report each change through
 * optional callbacks. PCResourceSet wraps one instance and feeds its EventResourceValueChanged and
 * EventNonSerializedResourceRemoved events into those callbacks. It also parses "id*amount"
 * strings, looks resources up through PCResourceManager.Instance, counts rations and builds text.
 * Values may go negative, and an entry can stay in the dictionary at zero until RemoveAllEmpty
 * prunes it.
 */
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using System.Linq;
using PC.Extensions;
using UnityEngine;
using IXRANEX;
using Zenject;

namespace PC
{
    [Serializable]
    public class ValueByResourceData : Dictionary<PCResource, int>
    {
        public bool ContainsResource(PCResource resource) {
            return ContainsKey(resource);
        }

        /// <summary>
        /// Scratch list shared by every instance and cleared at the start of each pruning call;
        /// removal happens in a second pass because a Dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        static List<PCResource> _ResourcesToOperateOnCache = new();

        /// <summary>
        /// Negative values count too, so a set holding only -1 still reports true.
        /// </summary>
        public bool HaveSomeResources()
        {
            foreach(var pair in this)
            {
                if (pair.Value != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The ratio is negated and rounded up, so subtraction rounds toward zero: 5 at ratio 0.5
        /// gives CeilToInt(-2.5) = -2. Every entry is used, positive or not.
        /// </summary>
        public void SubFromAnother(ValueByResourceData anotherData, float ratio = 1f, Action<PCResource, int> valueChangeAction = null)
        {
            AddFromAnother(anotherData, -ratio, false, valueChangeAction);
        }

        /// <summary>
        /// Returns quietly on null input. With onlyPositive, zero and negative entries are skipped.
        /// The ratio is applied here with rounding up and AddResource then gets ratio 1, so 3 at
        /// ratio 0.5 adds 2.
        /// </summary>
        public void AddFromAnother(
            ValueByResourceData anotherData, float ratio = 1f, bool onlyPositive = false,
            Action<PCResource, int> valueChangeAction = null)
        {
            if (anotherData == null) return;
            
            foreach (KeyValuePair<PCResource, int> entry in anotherData)
            {
                if (!onlyPositive || entry.Value > 0)
                {
                    AddResource(entry.Key, Mathf.CeilToInt(entry.Value * ratio), 1f, valueChangeAction);
                }
            }
        }

        /// <summary>
        /// Missing keys are created with the scaled value and existing ones are increased. The
        /// callback receives the scaled delta, not the new total, and runs even when the delta is
        /// zero.
        /// </summary>
        public void AddResource(
            PCResource resource, int value, float ratio = 1f,
            Action<PCResource, int> valueChangeAction = null)
        {
            var calculatedValue = Mathf.CeilToInt(value * ratio);

            if (ContainsKey(resource))
            {
                this[resource] += calculatedValue;
            }
            else
            {
                Add(resource, calculatedValue);
            }

            valueChangeAction?.Invoke(resource, calculatedValue);
        }

        public void RemoveAllEmpty(bool alsoLessThenZero = false, Action<PCResource> onResourceRemovedAction = null)
        {
            _ResourcesToOperateOnCache.Clear();

            foreach (KeyValuePair<PCResource, int> entry in this)

            {
                var val = entry.Value;
                // By default only exact zeros go; with alsoLessThenZero, negative values are
                // removed as well.
                bool shouldBeRemoved = alsoLessThenZero ? val <= 0 : val == 0;
                if (shouldBeRemoved)
                {
                    var resource = entry.Key;
                    _ResourcesToOperateOnCache.Add(resource);
                }
            }

            // The callback fires once per removed key, after that key is gone.
            for (int i = _ResourcesToOperateOnCache.Count - 1; i >= 0; i--)
            {
                var resourceToRemove = _ResourcesToOperateOnCache[i];
                Remove(resourceToRemove);
                onResourceRemovedAction?.Invoke(resourceToRemove);
            }
        }

        /// <summary>
        /// Removes every key whose resource reports IsHumanTypeResource, whatever its value, using
        /// the same two-pass scheme as RemoveAllEmpty.
        /// </summary>
        public void RemoveAllHuman(Action<PCResource> onResourceRemovedAction = null)
        {
            _ResourcesToOperateOnCache.Clear();

            foreach (KeyValuePair<PCResource, int> entry in this)
            {
                var resource = entry.Key;
                if (resource.IsHumanTypeResource())
                {
                    _ResourcesToOperateOnCache.Add(resource);
                }
            }

            for (int i = _ResourcesToOperateOnCache.Count - 1; i >= 0; i--)
            {
                var resourceToRemove = _ResourcesToOperateOnCache[i];
                Remove(resourceToRemove);
                onResourceRemovedAction?.Invoke(resourceToRemove);
            }
        }

        public bool HasAnyHumans()
        {
            foreach (KeyValuePair<PCResource, int> entry in this)
            {
                var resource = entry.Key;
                if (resource.IsHumanTypeResource()) return true;
            }
            return false;
        }

        public bool RemoveResource(PCResource resource)
        {
            return Remove(resource);
        }
    }

    public class PCResourceSet : VMSerializableScriptableObject
    {
        /// <summary>
        /// Passed as the callback to the add and subtract paths below, so it fires once per touched
        /// resource with the added amount, or a negative amount for subtraction.
        /// </summary>
        [field: SerializeField][field: JsonProperty(PropertyName = "EVC")] public event Action<PCResource, int> EventResourceValueChanged;
        /// <summary>
        /// Raised by RemoveAllEmpty, RemoveAllHuman and RemoveResource; RemoveResource raises it
        /// before removing, even when the key is absent.
        /// </summary>
        public event Action<PCResource> EventNonSerializedResourceRemoved;

        [SerializeField][JsonProperty(PropertyName = "VR")] ValueByResourceData _ValueByResource = new ValueByResourceData();
        [JsonProperty(PropertyName = "GD")] public PCResourceDepositGatheringData ParentResourceGatheringData;

        /// <summary>
        /// Every id-based method looks resources up through this singleton, so
        /// PCResourceManager.Instance must be set when they run.
        /// </summary>
        private PCResourceManager ResourceManager => PCResourceManager.Instance;

        public ValueByResourceData ValueByResource => _ValueByResource;

        public ValueByResourceData GetValueByResourceData() {
            return _ValueByResource;
        }

        /// <summary>
        /// Replaces the stored dictionary by reference, so later changes through this set also
        /// change the passed object.
        /// </summary>
        public void SetValueByResourceData(ValueByResourceData data) {
            _ValueByResource = data;
        }

        public void InitializeSetWithResources(string[] materials, float ratio = 1f, float notHumanResourcesMultiplicator = 1f)
        {
            AddResources(materials, ratio, notHumanResourcesMultiplicator);
        }

        /// <summary>
        /// Dictionary.Add throws on a repeated id, so each id may appear only once in the input;
        /// ParseResource shows the string format.
        /// </summary>
        public static Dictionary<string, int> GetParsedResources(string[] materials)
        {
            Dictionary<string, int> dict = new();

            foreach (var material in materials)
            {
                string id;
                int value;
                ParseResource(material, out id, out value);
                dict.Add(id, value);
            }

            return dict;
        }

        public void TurnResourcesIntoQuestResources()
        {
            // Keys are copied with ToList because the loop adds and removes entries.
            foreach (PCResource resource in ValueByResource.Keys.ToList())
            {
                // A resource whose asset names a known quest resource has its whole amount moved
                // there. Removal goes straight to the dictionary, so
                // EventNonSerializedResourceRemoved is not raised.
                var resourceId = resource.Asset.Data.TurnsIntoQuestResourceID;
                if (resourceId.IsNullOrEmpty()) continue;
                if (ResourceManager.GetResource(resourceId) == null) continue;

                AddResource(resourceId, ValueByResource[resource]);
                ValueByResource.RemoveResource(resource);
            }
        }

        /// <summary>
        /// Expects "id*amount": "X*5" gives id "X" and 5. A string without '*' throws
        /// IndexOutOfRangeException, and a non-numeric amount makes int.Parse throw
        /// FormatException.
        /// </summary>
        static void ParseResource(string rawMaterial, out string id, out int value)
        {
            string[] mat = rawMaterial.Split('*');

            id = mat[0];
            value = int.Parse(mat[1]);
        }

        public void AddResources(string[] materials, float ratio = 1f, float notHumanResourcesMultiplicator = 1f)
        {
            foreach (var material in materials)
            {
                string id;
                int value;
                ParseResource(material, out id, out value);
                AddResource(id, value, ratio, notHumanResourcesMultiplicator);
            }
        }

        public void AddResource(string resourceId, int value, float ratio = 1f, float notHumanResourcesMultiplicator = 1f)
        {
            PCResource resource = ResourceManager.GetResource(resourceId);
            // Human-category resources ignore notHumanResourcesMultiplicator. Convert.ToInt32
            // rounds half to even, so 5 at 0.5 gives 2.5 and then 2; ratio is applied afterwards
            // with rounding up.
            int rawValue = resource.IsHumanCategory() ? value : Convert.ToInt32(value * notHumanResourcesMultiplicator);
            AddResource(resource, rawValue, ratio);
        }

        public void AddResource(PCResource resource, int value, float ratio = 1f)
        {
            _ValueByResource.AddResource(resource, value, ratio, EventResourceValueChanged);
        }

        /// <summary>
        /// Unlike AddResource, this raises no event and ignores resources not yet in the set.
        /// </summary>
        public void ChangeValueIfResourceExist(
            PCResource resource, int value, float ratio = 1f)
        {
            if (_ValueByResource.ContainsKey(resource))
            {
                _ValueByResource[resource] += Mathf.CeilToInt(value * ratio);
            }
        }

        /// <summary>
        /// The key is kept at zero, so IsEmpty still returns false while IsEmptyOrHasEmptyResources
        /// can return true; no event is raised.
        /// </summary>
        public void ClearResourceValue(PCResource resource)
        {
            if (_ValueByResource.ContainsKey(resource))
            {
                _ValueByResource[resource] = 0;
            }
        }

        public PCResource[] GetResourcesArray()
        {
            var resourcesArray = new PCResource[_ValueByResource.Count];

            CopyResourcesToArray(resourcesArray);

            return resourcesArray;
        }

        /// <summary>
        /// The array needs room for Count keys, and its order follows the dictionary's enumeration.
        /// </summary>
        public void CopyResourcesToArray(PCResource[] resourcesArray)
        {
            _ValueByResource.Keys.CopyTo(resourcesArray, 0);
        }

        /// <summary>
        /// Each string is "id*amount". The amount is multiplied first; negative results go to
        /// materialsSet as positive amounts and positive ones go to productsSet. With multiplicator
        /// 2, "X*-3" adds 6 of X to materialsSet and "Y*4" adds 8 of Y to productsSet. A zero
        /// amount, or a missing target set for that sign, drops the entry.
        /// </summary>
        public static void SplitResourcesListBetweenSets(
            string[] materialsList, PCResourceSet materialsSet = null, PCResourceSet productsSet = null, int multiplicator = 1)
        {
            // With neither target there is nothing to fill, so the list is not parsed at all.
            if (materialsSet == null && productsSet == null) return;

            foreach (string materialData in materialsList)
            {
                string[] arr = materialData.Split('*');
                string materialId = arr[0];
                int materialValue = int.Parse(arr[1]) * multiplicator;
                if (materialsSet != null && materialValue < 0)
                {
                    materialsSet.AddResource(materialId, -materialValue);

                }
                else if (productsSet != null && materialValue > 0)
                {
                    productsSet.AddResource(materialId, materialValue);
                }
            }
        }

        public void AddFromAnother(PCResourceSet resSet, float ratio = 1f, bool onlyPositive = false)
        {
            AddFromAnother(resSet._ValueByResource, ratio, onlyPositive);
        }

        public void AddFromAnother(
            ValueByResourceData valueByResource, float ratio = 1f, bool onlyPositive = false)
        {
            _ValueByResource.AddFromAnother(valueByResource, ratio, onlyPositive, EventResourceValueChanged);
        }

        /// <summary>
        /// Only the other set's negative entries count, added as positive amounts: -3 at ratio 0.5
        /// adds CeilToInt(1.5) = 2. Positive entries and a null set add nothing.
        /// </summary>
        public void AddNegativeFromAnother(PCResourceSet resSet, float ratio = 1f)
        {
            if (resSet == null) return;

            foreach (KeyValuePair<PCResource, int> entry in resSet._ValueByResource)
            {
                if (entry.Value < 0)
                {
                    AddResource(entry.Key, Mathf.CeilToInt(-entry.Value * ratio));
                }
            }
        }

        public void SubFromAnother(PCResourceSet resSet, float ratio = 1f)
        {
            SubFromAnother(resSet._ValueByResource, ratio);
        }

        public void SubFromAnother(ValueByResourceData valueByResourceData, float ratio = 1f)
        {
            _ValueByResource.SubFromAnother(valueByResourceData, ratio, EventResourceValueChanged);
        }

        public void RemoveAllEmpty(bool alsoLessThenZero = false)
        {
            _ValueByResource.RemoveAllEmpty(alsoLessThenZero, EventNonSerializedResourceRemoved);
        }

        public void RemoveAllHuman(bool alsoLessThenZero = false)
        {
            _ValueByResource.RemoveAllHuman(EventNonSerializedResourceRemoved);
        }

        public bool HasAnyHumans()
        {
            return _ValueByResource.HasAnyHumans();
        }

        public bool RemoveResource(PCResource resource)
        {
            EventNonSerializedResourceRemoved?.Invoke(resource);
            return _ValueByResource.RemoveResource(resource);
        }

        /// <summary>
        /// Linear scan comparing GetId, for callers that have only an id.
        /// </summary>
        public bool ContainsResource(string resourceId)
        {
            foreach (PCResource res in _ValueByResource.Keys)
            {
                if (res.GetId().Equals(resourceId))
                {
                    return true;
                }
            }

            return false;
        }

        public bool ContainsResource(PCResource resource)
        {
            return _ValueByResource.ContainsResource(resource);
        }

        /// <summary>
        /// Returns 0 both for an unknown id and for a resource absent from the set.
        /// </summary>
        public int TryGetResourceValueById(string resourceId)
        {
            var resource = ResourceManager.GetResource(resourceId);
            if (resource == null) return 0;
            return TryGetResourceValue(resource);
        }

        public int TryGetResourceValue(PCResource resource)
        {
            int value = 0;
            _ValueByResource.TryGetValue(resource, out value);
            return value;
        }

        /// <summary>
        /// When no key matches, the default pair comes back, with a null key and value 0.
        /// </summary>
        public KeyValuePair<PCResource, int> GetResourceKeyValuePair(string resourceId)
        {
            return _ValueByResource.FirstOrDefault(a => a.Key.GetId().Equals(resourceId));
        }

        /// <summary>
        /// Sums each amount divided by its per-executor capacity as floats: 30 and 10 of resources
        /// with capacity 20 give 1.5 + 0.5 = 2.
        /// </summary>
        public float StacksAmount =>
            _ValueByResource.Sum(r => ((float)r.Value) / r.Key.Asset.Data.LogisticsRequestExecutorCapacity);

        public int TotalAmount => _ValueByResource.Sum(x => x.Value);

        /// <summary>
        /// Removes specified amount of resources from the set
        /// </summary>
        public void RemoveAmount(int amount, PCResourceSet removedResources = null)
        {
            // Takes from resources in dictionary order, as much of each as is still needed, until
            // the amount is spent; keys stay even at zero. Example: {A:3, B:5} with amount 4
            // leaves {A:0, B:4} and, when removedResources is given, adds A 3 and B 1 to it.
            // Entries at or below zero are skipped.
            if (amount <= 0) return;

            // Keys are copied because values change during the loop.
            foreach (var res in ValueByResource.Keys.ToList())
            {
                var removeAmount = Mathf.Min(ValueByResource[res], amount);
                if (removeAmount > 0)
                {
                    _ValueByResource[res] -= removeAmount;
                    if (removedResources)
                    {
                        removedResources.AddResource(res, removeAmount);
                    }

                    amount -= removeAmount;
                    if (amount <= 0) return;

                }

            }
        }

        public bool IsEmpty()
        {
            return _ValueByResource.Count == 0;
        }

        public bool IsEmptyOrHasEmptyResources()
        {
            return IsEmpty() || _ValueByResource.All(entry => entry.Value == 0);
        }

        public void ClearSet()
        {
            _ValueByResource.Clear();
        }

        /// <summary>
        /// Counts how many day rations this set covers, using the DayRation set from the resource
        /// manager's state.
        /// </summary>
        public int CalculateDayRations()
        {
            return CalculateRations(ResourceManager.GetState().DayRation);
        }



        /// <summary>
        /// Each ration component yields the set's count, complementary resources included, divided
        /// by the per-ration amount with integer division, and the smallest result wins. Components
        /// A 2 and B 3 against A 7 and B 10 give 3 and 3, so 3 rations. A ration with no components
        /// gives 0.
        /// </summary>
        public int CalculateRations(PCResourceSet rationComponents)
        {
            if (rationComponents._ValueByResource.Count == 0)
                return 0;

            int result = int.MaxValue;
            foreach (KeyValuePair<PCResource, int> entry in rationComponents._ValueByResource)
            {
                result = Mathf.Min(result, GetResourceCountWithComplementary(entry.Key) / entry.Value);
            }

            return result;
        }

        /// <summary>
        /// The complementary resource's count is found recursively, so its own complementary
        /// resource counts too. That count is added to this resource's count; a resource absent
        /// from the set contributes 0.
        /// </summary>
        public int GetResourceCountWithComplementary(PCResource resource)
        {
            int resCount = 0;
            if (resource.GetNeedComplementaryResource())
                resCount += GetResourceCountWithComplementary(resource.GetNeedComplementaryResource());

            if (_ValueByResource.TryGetValue(resource, out var resValue))
                resCount += resValue;

            return resCount;
        }

        public bool HasAnyResourceCommonWith(PCResourceSet otherResource)
        {
            bool haveCommonResources = false;
            foreach (var resource in _ValueByResource.Keys)
            {
                if (!otherResource.ContainsResource(resource)) continue;
                haveCommonResources = true;
                break;
            }

            return haveCommonResources;
        }

        /// <summary>
        /// Counts down the remaining entries to pick a separator. The last entry gets none, the one
        /// before it gets the translated AndLabel, and all earlier ones get a comma. Three entries
        /// read "2 A, 3 B and 4 C", where each name is the asset's TextIconWithName and the order
        /// follows the dictionary.
        /// </summary>
        public string ResourceListToString()
        {
            string result = "";

            var resourceGoalsCount = ValueByResource.Count;
            foreach (var resourceGoal in ValueByResource)
            {
                var resource = resourceGoal.Key;
                var goalValue = resourceGoal.Value;
                string entryText = $"{goalValue} {resource.Asset.TextIconWithName}";

                resourceGoalsCount--;
                switch (resourceGoalsCount)
                {
                    case 0:
                        result += entryText;
                        break;
                    case 1:
                        result += $"{entryText} {LocalizationStaticKeys.TOOLTIPDESCRIPTIONS_AndLabel.GetTranslationFromId(null, true, null)} ";
                        break;
                    default:
                        result += entryText + ", ";
                        break;
                }
            }

            return result;
        }

        public class Factory : PlaceholderFactory<PCResourceSet>
        {
            public override PCResourceSet Create()
            {
                return base.Create();
            }

            /// <summary>
            /// Zenject creates the set with no extra arguments. The parent is set only when one is
            /// given, as PCResourceManagerState.Initialize does.
            /// </summary>
            public PCResourceSet Create(VMSerializableScriptableObject parent)
            {
                var result = CreateInternal(new List<TypeValuePair>());
                if (parent != null)
                {
                    result.SetParent(parent);
                }

                return result;
            }
        }

    }
}
