/*
 * Stores trait data along with localization parameters prepared ahead of time. ParseLocDocValues
 * fills fixed values from the data and, when a parser is given, generated value lists.
 * GetLocalizedParams merges both into a new dictionary and adds one value read from the defaults.
 * The icon returned is a mod sprite for the trait ID when one exists, otherwise the serialized
 * one.
 */
using System.Collections.Generic;
using PC.Conditions;
using PC.Mods;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    [CreateAssetMenu(fileName = "PCTrait", menuName = "PC/Traits/TraitAsset")]
    public class PCTraitAsset : VMAsset<PCDataTraitsTuple>
    {
        [field: SerializeField] public Dictionary<string, string> BaseLocDocValues { get; private set; } = new();

        [field: SerializeField]
        public Dictionary<string, List<string>> GeneratedLocDocValues { get; private set; } = new();

        [SerializeField] private List<PCConditionDescription> ConditionDescriptions;

        private const string CommonVisualDefinitionPath =
            "Assets/SO/VisualDefinitions/CommonVisualDefinition.asset";

        /// <summary>
        /// Path to trait type icons directory where sprites are stored.
        /// </summary>
        private const string TraitTypeIconsPath =
            "Assets/UI/Graphics4k/Icons/Traits/TraitTypeIcons/";

        /// <summary>
        /// Path to trait parse loc params where parser instance is stored.
        /// </summary>
        private const string TraitsLocParamsParserPath =
            "Assets/SO/Traits/PCTraitsLocParamsParser.asset";

        [SerializeField] private Sprite Icon { get; set; }

        public Sprite GetIcon
        {
            get
            {
                // A mod sprite registered under the trait's ID overrides the asset's own icon.
                if (PCModsManager.TryGetSprite(Data.ID, out var modIcon))
                {
                    return modIcon;
                }

                return Icon;
            }
        }

        [SerializeField] public Color Color { get; private set; }

        public IReadOnlyCollection<PCConditionDescription> ConditionDescriptionsReadOnly => ConditionDescriptions;

        public Dictionary<string, string> GetLocalizedParams()
        {
            var localizedParams = new Dictionary<string, string>();

            foreach (var value in BaseLocDocValues)
            {
                localizedParams[value.Key] = value.Value;
            }

            // Generated entries are written after the base ones, so a key present in both ends up
            // with the generated string.
            foreach (var value in GeneratedLocDocValues)
            {
                // The parser's static builder collapses each list of strings into one parameter
                // string.
                localizedParams[value.Key] = PCTraitsLocParamsParser.BuildParamsString(value.Value);
            }

            // add these paramsets manually, because they are not part of the TraitAsset
            localizedParams["NightShiftDuration"] = PCDefaults.Instance.NightShiftPercentOfWorkshift.ToString();

            return localizedParams;
        }

        private void ParseConditions()
        {
            ConditionDescriptions = new List<PCConditionDescription>();
            // Each description receives its condition's index in Data.Conditions, so the list
            // keeps the data's order.
            for (var i = 0; i < Data.Conditions.Length; i++)
            {
                ConditionDescriptions.Add(new PCConditionDescription(Data.Conditions[i], i));
            }
        }

        public void ParseLocDocValues(PCTraitsLocParamsParser paramParser)
        {
            BaseLocDocValues = new Dictionary<string, string>();
            // Keys keep the 1-based position of the source value even when empty entries are
            // skipped. For ["a", "", "c"] the result is Value1=a and Value3=c, with no Value2.
            for (var i = 0; i < Data.LocDocValues.Length; i++)
            {
                if (Data.LocDocValues[i].IsNullOrEmpty())
                {
                    continue;
                }

                BaseLocDocValues.Add("Value" + (i + 1), Data.LocDocValues[i]);
            }

            // Unity's object check: with no parser (null or destroyed), generated values from an
            // earlier parse are kept unchanged.
            if (paramParser)
            {
                GeneratedLocDocValues = paramParser.GenerateLocalizationParams(this);
            }
        }
    }
}
