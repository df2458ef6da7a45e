/*
 * Stores a conditional key's sheet data with the condition descriptions parsed from it.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using IXRANEX;
using PC.Conditions;

namespace PC.Localization
{
    [CreateAssetMenu(fileName = "PCConditionalKeys", menuName = "PC/Localization/PCConditionalKeysAsset")]
    public class PCConditionalKeysAsset : VMAsset<PCDataConditionalKeysTuple>
    {
        [SerializeField]
        public List<PCConditionDescription> ConditionDescriptions;

        /// <summary>
        /// Replaces the list with one description per Data.Conditions entry, each given its index
        /// in that array.
        /// </summary>
        public void ParseConditions()
        {
            ConditionDescriptions = Data.Conditions.Select((condition, i) => new PCConditionDescription(condition, i)).ToList();
        }
    }
}
