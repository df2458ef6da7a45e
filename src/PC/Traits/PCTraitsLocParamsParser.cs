/*
 * Builds localization parameters for trait assets: for one trait it returns a dictionary that maps
 * keys such as "BuildingNames", "BuildingTypeNames", "SkillName", "ModeDescription" and "LawNames"
 * to lists of localization keys. RefreshFunctionalTypesCollections first sorts functional types
 * into three serialized lists. GenerateLocalizationParams then matches the trait's functional type
 * against those lists and passes a fresh dictionary to one helper, which resolves the trait's
 * target IDs through the referenced asset sets. UnlockContent traits copy building lists already
 * stored in other traits' GeneratedLocDocValues, so those traits must have been generated first
 * for their values to appear. BuildParamsString turns a list of keys into one translated,
 * comma-separated string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PC.Buildings;
using PC.Citizens;
using PC.Extensions;
using PC.Laws;
using Sirenix.Utilities;
using UnityEngine;
using IXRANEX;

namespace PC.Traits
{
    /// <summary>
    /// Created as an asset from the Create menu. The asset sets below are only used to resolve IDs
    /// into assets, and the three functional-type lists are stored with the asset once
    /// RefreshFunctionalTypesCollections has filled them.
    /// </summary>
    [CreateAssetMenu(fileName = "PCTraitsLocParamsParser", menuName = "PC/Traits/TraitsLocParamsParser")]
    public class PCTraitsLocParamsParser : VMSerializableScriptableObject
    {
        [SerializeField] private PCCitizenSkillsAssetSet SkillsAssetSet;
        [SerializeField] private PCBuildingsAssetSet BuildingsAssetSet;
        [SerializeField] private PCTraitsAssetSet TraitsAssetSet;
        [SerializeField] private PCLawAssetSet LawAssetSet;
        [SerializeField] private PCBuildingModesAssetSet ModesAssetSet;

        /// <summary>
        /// Functional types whose targets are building IDs; GenerateLocalizationParams routes these
        /// to GetBuildingTypeParams.
        /// </summary>
        [SerializeField]
        private List<PCDataTraitsTuple.EFunctionalType> BuildingFunctionalTypes =
            new List<PCDataTraitsTuple.EFunctionalType>();

        /// <summary>
        /// Functional types whose targets are building-mode IDs; these go to GetModTypeParams and
        /// are checked before the other lists.
        /// </summary>
        [SerializeField]
        private List<PCDataTraitsTuple.EFunctionalType>
            ModFunctionalTypes = new List<PCDataTraitsTuple.EFunctionalType>();

        /// <summary>
        /// Functional types whose targets are skill IDs; these go to GetSkillTypeParams.
        /// </summary>
        [SerializeField]
        private List<PCDataTraitsTuple.EFunctionalType>
            SkillFunctionalTypes = new List<PCDataTraitsTuple.EFunctionalType>();

        /// <summary>
        /// Walks every EFunctionalType value and adds it to at most one list. Values with no case
        /// here, UnlockContent included, stay out of all three lists. GenerateLocalizationParams
        /// either checks them separately or returns an empty dictionary for them.
        /// </summary>
        public void RefreshFunctionalTypesCollections()
        {
            // Clearing first lets the method run repeatedly without adding duplicate entries to
            // the lists.
            BuildingFunctionalTypes.Clear();
            ModFunctionalTypes.Clear();
            SkillFunctionalTypes.Clear();
            foreach (PCDataTraitsTuple.EFunctionalType functionalType in Enum
                         .GetValues(typeof(PCDataTraitsTuple
                             .EFunctionalType)).Cast<PCDataTraitsTuple.EFunctionalType>())
            {
                switch (functionalType)
                {
                    case PCDataTraitsTuple.EFunctionalType.ModifyUnskilledWorkSlots:
                    case PCDataTraitsTuple.EFunctionalType.ModifyModeProducts:
                    case PCDataTraitsTuple.EFunctionalType.RemoveMode:
                    case PCDataTraitsTuple.EFunctionalType.AddMode:
                    case PCDataTraitsTuple.EFunctionalType.ModifyModeMaterials:
                    case PCDataTraitsTuple.EFunctionalType.ModifyBuildingProductionTime:
                    case PCDataTraitsTuple.EFunctionalType.ModifyServiceSatisfactionSpeed:
                    case PCDataTraitsTuple.EFunctionalType.ModifyDepositReplenishRate:
                        ModFunctionalTypes.Add(functionalType);
                        break;
                    case PCDataTraitsTuple.EFunctionalType.ModifySkillValue:
                    case PCDataTraitsTuple.EFunctionalType.CapSkill:
                        SkillFunctionalTypes.Add(functionalType);
                        break;
                    case PCDataTraitsTuple.EFunctionalType.ModifyBuildingFunctionCapacity:
                    case PCDataTraitsTuple.EFunctionalType.ModifyBuildingServiceCapacity:
                    case PCDataTraitsTuple.EFunctionalType.ModifyConstructionCost:
                    case PCDataTraitsTuple.EFunctionalType.ModifyDeconstructionCost:
                    case PCDataTraitsTuple.EFunctionalType.ModifyProductionRange:
                        BuildingFunctionalTypes.Add(functionalType);
                        break;
                }
            }
        }

        /// <summary>
        /// Each target ID is looked up as a building mode. The first mode that qualifies supplies
        /// ModeDescription, and the ContainsKey check ignores later modes. For the four
        /// production-related types, every building whose ProductionModes contains the mode adds
        /// its name and category. The HashSets merge buildings shared by several modes: two target
        /// modes both used by one building give a single BuildingNames entry.
        /// </summary>
        private Dictionary<string, List<string>> GetModTypeParams(
            PCTraitAsset trait, Dictionary<string, List<string>> parameters)
        {
            HashSet<string> buildingNames = new HashSet<string>();
            HashSet<string> buildingTypes = new HashSet<string>();
            foreach (var buildingModeAsset in trait.Data.TargetIDs.Select(id => ModesAssetSet.GetCategory(id)))
            {
                // The Unity object check treats a missing or destroyed mode as false, so unknown
                // target IDs are skipped.
                if (buildingModeAsset)
                {
                    if (!parameters.ContainsKey("ModeDescription"))
                    {
                        if (buildingModeAsset.ShouldHaveModeTraitsManager() ||
                            trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.AddMode ||
                            trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.RemoveMode)
                        {
                            parameters.Add("ModeDescription",
                                new List<string> { buildingModeAsset.Data.DescriptionKey });
                        }
                    }

                    // Only these four types list buildings. AddMode, RemoveMode and the other mode
                    // types contribute at most the mode description.
                    if (trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.ModifyDepositReplenishRate ||
                        trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.ModifyBuildingProductionTime ||
                        trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.ModifyModeMaterials ||
                        trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.ModifyModeProducts)
                    {
                        // Every building asset is scanned for each qualifying mode, so the work
                        // grows with the number of targets times the number of buildings.
                        foreach (var building in BuildingsAssetSet.GetAssets().Where(
                                     buildingAsset =>
                                         buildingAsset.Data.ProductionModes.Contains(buildingModeAsset.Data.ID)))
                        {
                            buildingNames.Add(building.Data.NameKey);
                            buildingTypes.Add(building.BuildingCategoryLocDocParameter);
                        }
                    }
                }
            }

            // Keys are only added when they have values, so consumers can use ContainsKey to see
            // whether a list exists. Dictionary.Add does not clash because the caller passes a new
            // dictionary.
            if (!buildingNames.IsNullOrEmpty())
            {
                parameters.Add("BuildingNames", buildingNames.ToList());
            }

            if (!buildingTypes.IsNullOrEmpty())
            {
                parameters.Add("BuildingTypeNames", buildingTypes.ToList());
            }

            return parameters;
        }

        /// <summary>
        /// Each target ID is resolved to its skill's name key. ToHashSet drops repeats, so two
        /// targets naming the same skill give one "SkillName" entry.
        /// </summary>
        private Dictionary<string, List<string>> GetSkillTypeParams(
            PCTraitAsset trait, Dictionary<string, List<string>> parameters)
        {
            var skillName = trait.Data.TargetIDs.Select(skillId => SkillsAssetSet.GetCategory(skillId).Data.NameKey)
                .ToHashSet();
            if (!skillName.IsNullOrEmpty())
            {
                parameters.Add("SkillName", skillName.ToList());
            }

            return parameters;
        }


        /// <summary>
        /// Builds building names and category parameters from the trait's target building IDs.
        /// Missing assets are skipped, and blank keys are removed before the lists are stored.
        /// </summary>
        private Dictionary<string, List<string>> GetBuildingTypeParams(
            PCTraitAsset trait, Dictionary<string, List<string>> parameters)
        {
            HashSet<string> buildingNames = new HashSet<string>();
            HashSet<string> buildingTypes = new HashSet<string>();
            // A ModifyDeconstructionCost trait with no targets is described as applying to every
            // building whose Deconstructable flag is set. Every other case lists only the target
            // IDs.
            IEnumerable<PCBuildingAsset> buildings =
                trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.ModifyDeconstructionCost &&
                trait.Data.TargetIDs.IsNullOrEmpty() == true
                    ? BuildingsAssetSet.GetAssets().Where(a => a.Data.Deconstructable)
                    : trait.Data.TargetIDs.Select(id => BuildingsAssetSet.GetCategory(id));


            foreach (PCBuildingAsset building in buildings)
            {
                if (building)
                {
                    buildingNames.Add(building.Data.NameKey);
                    buildingTypes.Add(building.BuildingCategoryLocDocParameter);
                }
            }

            // Removing the empty key keeps a building without a name key from adding a blank
            // entry. For example, the set {""} becomes empty and no "BuildingNames" key is
            // written.
            buildingNames.Remove("");
            if (!buildingNames.IsNullOrEmpty())
            {
                parameters.Add("BuildingNames", buildingNames.ToList());
            }

            buildingTypes.Remove("");
            if (!buildingTypes.IsNullOrEmpty())
            {
                parameters.Add("BuildingTypeNames", buildingTypes.ToList());
            }

            return parameters;
        }

        /// <summary>
        /// One builder is shared by all calls and cleared at the start of each call rather than
        /// allocated anew.
        /// </summary>
        private static StringBuilder StringBuilder;

        /// <summary>
        /// Null or empty names are skipped and do not advance i, so the separator goes only between
        /// names that were written. For example, ["a", "", "b"] gives "A, B" with no leading or
        /// doubled comma. An empty sequence returns "".
        /// </summary>
        public static string BuildParamsString(IEnumerable<string> names)
        {
            if (StringBuilder == null)
            {
                StringBuilder = new StringBuilder();
            }
            else
            {
                StringBuilder.Clear();
            }

            int i = 0;
            foreach (string name in names)
            {
                if (!name.IsNullOrEmpty())
                {
                    if (i != 0)
                    {
                        StringBuilder.Append(", ");
                    }

                    // Each name is a localization key, translated through GetTranslationFromId
                    // before it is joined.
                    StringBuilder.Append(name.GetTranslationFromId());
                    i++;
                }
            }

            return StringBuilder.ToString();
        }

        /// <summary>
        /// Each parsed unlock entry is read as a kind at index 0 and an ID at index 1, so every
        /// entry needs at least two elements. Buildings add their name and category, Traits add the
        /// building lists already generated for that trait, and Laws add their name. Other kinds
        /// are ignored.
        /// </summary>
        private Dictionary<string, List<string>> GetUnlockContentTypeParams(
            PCTraitAsset trait, Dictionary<string, List<string>> parameters)
        {
            HashSet<string> buildingNames = new HashSet<string>();
            HashSet<string> buildingTypes = new HashSet<string>();
            HashSet<string> lawsNames = new HashSet<string>();
            var unlocks = PCTraitInstanceUnlockContent.GetParsedData(trait.Data.TargetIDs);
            PCBuildingAsset buildingTraitContentUnlocker = null;
            PCTraitAsset traitTraitContentUnlocker = null;
            PCLawAsset lawTraitContentUnlocker = null;
            foreach (var unlockContent in unlocks)
            {
                if (unlockContent[0] == "Building")
                {
                    buildingTraitContentUnlocker = BuildingsAssetSet.GetCategory(unlockContent[1]);
                    if (!buildingTraitContentUnlocker)
                    {
                        // Only one kind test can match an entry, so continue skips nothing but the
                        // rest of this entry.
                        continue;
                    }

                    buildingNames.Add(buildingTraitContentUnlocker.Data.NameKey);

                    buildingTypes.Add(
                        buildingTraitContentUnlocker.BuildingCategoryLocDocParameter);
                }

                if (unlockContent[0] == "Trait")
                {
                    traitTraitContentUnlocker = TraitsAssetSet.GetCategory(unlockContent[1]);
                    if (!traitTraitContentUnlocker)
                    {
                        continue;
                    }

                    // Reads the lists stored on the unlocked trait. If that trait has not been
                    // generated yet, or has no building lists, it adds nothing.
                    if (traitTraitContentUnlocker.GeneratedLocDocValues.ContainsKey("BuildingNames"))
                    {
                        // Adding into the HashSet merges these names with buildings listed by
                        // earlier entries.
                        buildingNames.AddRange(traitTraitContentUnlocker.GeneratedLocDocValues["BuildingNames"]);
                    }

                    if (traitTraitContentUnlocker.GeneratedLocDocValues.ContainsKey("BuildingTypeNames"))
                    {
                        buildingTypes.AddRange(traitTraitContentUnlocker.GeneratedLocDocValues["BuildingTypeNames"]);
                    }
                }

                if (unlockContent[0] == "Law")
                {
                    lawTraitContentUnlocker = LawAssetSet.GetCategory(unlockContent[1]);
                    if (!lawTraitContentUnlocker)
                    {
                        continue;
                    }

                    lawsNames.Add(lawTraitContentUnlocker.Data.NameKey);
                }
            }

            if (!buildingNames.IsNullOrEmpty())
            {
                parameters.Add("BuildingNames", buildingNames.ToList());
            }

            if (!buildingTypes.IsNullOrEmpty())
            {
                parameters.Add("BuildingTypeNames", buildingTypes.ToList());
            }

            if (!lawsNames.IsNullOrEmpty())
            {
                parameters.Add("LawNames", lawsNames.ToList());
            }

            return parameters;
        }

        /// <summary>
        /// The lists are checked in the order mod, skill, building, then UnlockContent, so a type
        /// listed in more than one collection is handled by the first that matches. A type that
        /// matches none gets an empty dictionary.
        /// </summary>
        public Dictionary<string, List<string>> GenerateLocalizationParams(PCTraitAsset trait)
        {
            Dictionary<string, List<string>> res = new Dictionary<string, List<string>>();

            if (ModFunctionalTypes.Contains(trait.Data.FunctionalType))
            {
                return GetModTypeParams(trait, res);
            }

            if (SkillFunctionalTypes.Contains(trait.Data.FunctionalType))
            {
                return GetSkillTypeParams(trait, res);
            }

            if (BuildingFunctionalTypes.Contains(trait.Data.FunctionalType))
            {
                return GetBuildingTypeParams(trait, res);
            }

            if (trait.Data.FunctionalType == PCDataTraitsTuple.EFunctionalType.UnlockContent)
            {
                return GetUnlockContentTypeParams(trait, res);
            }

            return res;
        }
    }
}
