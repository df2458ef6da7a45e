/*
 * Supplies visual defaults for resource deposits: a pile prefab, a colour and a scale chosen by
 * fill percentage. For the prefab and colour, values on the resource's own asset, looked up
 * through the injected ResourceManager, take precedence, and the serialized dictionaries are the
 * fallback. PCExtensions adds number-shortening and index-check helpers.
 */
using PC;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenject;
using Sirenix.OdinInspector;
using UnityEngine;

namespace PC
{
    [CreateAssetMenu(fileName = "PCDepositDefaults", menuName = "PC/UI/DepositDefaults")]
    [IXRANEX.JsonIgnoreSerialization]
    public class PCDepositDefaultsAsset : SerializedScriptableObject
    {
        [Inject] public PCResourceManager ResourceManager;

    	[SerializeField]
        List<ScalePair> AmountScalePair;
        public GameObject MissingPrefabObject;
        [SerializeField]
        Dictionary<string, GameObject> ResourcePilePrefabs;
        [SerializeField]
        Dictionary<string, Color> ResourceColors;

        [Serializable, IXRANEX.JsonIgnoreSerialization] 
        class ScalePair
        {
            [field: SerializeField]
            public float MaxPercent { get; private set; }
            [field: SerializeField]
            public float Scale { get; private set; }
        }

        public GameObject GetPilePrefab(PCResource resource) => GetPilePrefab(resource.GetId());
        /// <summary>
        /// A DepositPrefab on the resource asset wins. Otherwise the dictionary is used, and a
        /// missing ID logs a warning and returns null.
        /// </summary>
        public GameObject GetPilePrefab(string resourceID)
        {
    		PCResourceAsset res = ResourceManager.GetResourceAssetById(resourceID);
    		if (res != null && res.DepositPrefab)
                return res.DepositPrefab;

            if (!ResourcePilePrefabs.TryGetValue(resourceID, out var prefab))
            {
                Debug.LogWarning($"{nameof(PCDepositDefaultsAsset)}.{nameof(GetPilePrefab)}" +
                                 $"() [{resourceID}] not present in the {nameof(ResourcePilePrefabs)} dictionary ({ResourcePilePrefabs})");
            }
            return prefab;
        }

        public Color GetResourceColor(PCResource resource) => GetResourceColor(resource.GetId());
        /// <summary>
        /// Black on the resource asset counts as unset and falls through to the dictionary. A
        /// missing dictionary entry logs a warning and returns black.
        /// </summary>
        public Color GetResourceColor(string resourceID)
        {
            PCResourceAsset res = ResourceManager.GetResourceAssetById(resourceID);
            if (res != null && res.PrimitiveColor != Color.black)
                return res.PrimitiveColor;

            if (!ResourceColors.TryGetValue(resourceID, out var color))
            {
                Debug.LogWarning($"{nameof(PCDepositDefaultsAsset)}.{nameof(GetResourceColor)}" +
                                 $"() [{resourceID}] not present in the {nameof(ResourceColors)} dictionary ({ResourceColors})");
                return Color.black;
            }
            return color;
        }

        /// <summary>
        /// Takes the first pair in list order whose MaxPercent is at least percent, e.g. pairs (25,
        /// 0.5) and (100, 1) give 0.5 for 10, 1 for 60 and 0 for 150.
        /// </summary>
        public float GetScaleForPercent(float percent) =>
            AmountScalePair.Find(pair => percent <= pair.MaxPercent)?.Scale ?? 0f;
        
    }

    public static class PCExtensions {
    	/// <summary>
    	/// Formats with two decimals, then trims trailing zeros and the separator ('.' or ','
    	/// depending on culture): 1,250,000 gives "1.25M", 1,500 gives "1.5k" and 2,000 gives "2k".
    	/// Values below 1,000, including negatives, are printed unchanged.
    	/// </summary>
    	public static string ToShortenedString(this int number) {
            if(number >= 1_000_000)
                return (number / 1_000_000f).ToString("F2").TrimEnd('0').TrimEnd('.', ',') + "M";
            if (number >= 1_000)
                return (number / 1_000f).ToString("F2").TrimEnd('0').TrimEnd('.', ',') + "k";
            return number.ToString();
        }

        /// <summary>
        /// Same as the int version, except thousands keep one decimal, e.g. 12,340 gives "12.3k".
        /// </summary>
        public static string ToShortenedString(this float number) {
            if(number >= 1_000_000)
                return (number / 1_000_000f).ToString("F2").TrimEnd('0').TrimEnd('.', ',') + "M";
            if (number >= 1_000)
                return (number / 1_000f).ToString("F1").TrimEnd('0').TrimEnd('.', ',') + "k";

            return number.ToString();
        }

        /// <summary>
        /// Count() may walk the entire sequence when it is not a collection.
        /// </summary>
        public static bool IsValidIndex<T>(this IEnumerable<T> enumerable, int index)
            => enumerable != null && index >= 0 && index < enumerable.Count();
    }
}
