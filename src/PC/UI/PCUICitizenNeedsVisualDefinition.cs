/*
 * Editor-filled visual lookup for citizen needs. It keys colors by integer level, problem tier and
 * fulfillment preference, and keys icons by status category, activity category and preference
 * type. It also holds single sprites, colors and a string. Because it derives from Odin's
 * SerializedScriptableObject, its Dictionary fields, which Unity alone does not serialize, are
 * stored in the asset. The getters only look values up.
 */
using System;
using System.Collections.Generic;
using PC.Buildings;
using PC.Citizens.Needs;
using UnityEngine;
using Sirenix.OdinInspector;
using PC.Actors;

namespace PC.UI
{
    [CreateAssetMenu(fileName = "CitizenNeedsVisualDefinition", menuName = "PC/VisualDefinitions/CitizenNeedsVisualDefinition")]
    public class PCUICitizenNeedsVisualDefinition : SerializedScriptableObject
    {

        /// <summary>
        /// Colors keyed by an integer level; nothing here handles a level with no entry, so callers
        /// decide how a missing level is treated.
        /// </summary>
        [DictionaryDrawerSettings(KeyLabel = "0", ValueLabel = "0")]
        public Dictionary<int, Color> NeedStatusColorPerLevel = new Dictionary<int, Color>();

        [DictionaryDrawerSettings(KeyLabel = "0", ValueLabel = "0")]
        public Dictionary<int, Color> DemandLevelColorThresholds = new Dictionary<int, Color>();

        [Serializable]
        public class StatusVisualSet
        {
            public Sprite Icon;
        }

        [HeaderAttribute("Categories")]
        [DictionaryDrawerSettings(KeyLabel = "StatusCategoryStringReference", ValueLabel = "ActivitiesFulfillmentCategoryVisualReference")]
        [SerializeField] private Dictionary<string, StatusVisualSet> StatusCategoryVisualSets = new Dictionary<string, StatusVisualSet>();
        
        public Sprite ShelterNeedIcon;
        [SerializeField] private PCBuildingServiceAssetManager ServiceAssetManager;
        [SerializeField] private Color MortalityProblemColor;
        
        [DictionaryDrawerSettings(KeyLabel = "Problems Tier", ValueLabel = "Color")]
        [SerializeField] private Dictionary<PCDataCitizenStatusesTuple.EProblemTier, Color> _ColorByStatusProblemTier = new Dictionary<PCDataCitizenStatusesTuple.EProblemTier, Color>();

        [DictionaryDrawerSettings(KeyLabel = "Category Effect", ValueLabel = "Icon")]
        [SerializeField] public Dictionary<PCDataActivitiesFulfillmentsTuple.ECategory, Sprite> ActivitiesFulfillmentCategories = new Dictionary<PCDataActivitiesFulfillmentsTuple.ECategory, Sprite>();

        /// <summary>
        /// The icon and the color for a tribe preference type live in two separate dictionaries, so
        /// an entry added to one is not added to the other.
        /// </summary>
        [DictionaryDrawerSettings(KeyLabel = "Tribe Citizen's Need Fulfillment Preference Type", ValueLabel = "Icon")]
        public Dictionary<PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType, Sprite> IconByFulfillmentPreferenceType = new Dictionary<PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType, Sprite>();

        [DictionaryDrawerSettings(KeyLabel = "Tribe Citizen's Need Fulfillment Preference Type", ValueLabel = "Color")]
        public Dictionary<PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType, Color> ColorByFulfillmentPreferenceType = new Dictionary<PCCitizenNeedsDataManager.ETribeFulfillmentPreferenceType, Color>();

        /// <summary>
        /// Indexes the dictionary directly, so a status whose ProblemTier has no entry in the asset
        /// throws KeyNotFoundException instead of returning a default color.
        /// </summary>
        public Color GetProblemTierColor(PCCitizenStatusInstance status) => _ColorByStatusProblemTier[status.ProblemTier];
        
        public Color GetMortailityProblemColor() => MortalityProblemColor;
        
        [SerializeField] public Sprite SocialEncountersIcon;
        [SerializeField] public String EnablesSocialEncountersString;
    }
}
