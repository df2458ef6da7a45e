/*
 * Holds the asset sets of event hubs, choices and crises, and a string normalizer for event data.
 * Initialize filters the hub assets and hands them, with the variable sheet, to the manager's
 * state: hubs marked WIP are dropped outside debug builds, and hubs the running scenario does not
 * list are dropped. RefreshAssetSet reloads the sets whose worksheet names are requested. It then
 * parses conditions and effects for choices before hubs, attaches each hub's choices by parent ID,
 * and reports choices whose child hub does not exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using PC.Conditions;
using PC.Scenarios;
using UnityEngine;
using Zenject;

namespace PC.GameEvents
{
    /// <summary>
    /// Makes the manager creatable as an asset from the editor's Create menu under the given path.
    /// </summary>
    [CreateAssetMenu(fileName = "GameEventsManager", menuName = "PC/Game Events Manager")]
    public class PCGameEventsManager : PCManagerWithState<PCGameEventsManagerState>, IModableManager
    {
        [SerializeField]
        public PCGameEventVariableSheet Variables { get; private set; }
        [field: SerializeField]
        public PCGameEventHubAssetSet HubAssetSet { get; private set; }
        [field: SerializeField]
        public PCGameEventChoiceAssetSet ChoiceAssetSet { get; private set; }
        [field: SerializeField]
        public PCGameEventCrisesAssetSet CrisesAssetSet { get; private set; }
        /// <summary>
        /// Folder used by GetEventsAssetPath to build the path of each hub and choice asset.
        /// </summary>
        [SerializeField]
        protected string AssetPath = $"Assets/SO/GameEvents";

        public const string EventId_newclandiscovered = "city_newclandiscovered_h0";
        public const string EventId_unassigntravelers = "city_unassigntravelers_h0";

        public const string EventId_encounterNoSpace = "tribe_nospace_h0";

        public const string EventId_encounterNoTribe = "tribe_encounter_notribe_h0";

        public const string EventId_epidemicbegincrisis = "city_epidemicbegincrisis_h0";

        public const string EventId_epidemicalertcrisis = "city_epidemicalertcrisis_h0";

        public const string EventId_epidemicbackcrisis = "city_epidemicbackcrisis_h0";

        public const string EventId_epidemicovercrisis = "city_epidemicovercrisis_h0";

        /// <summary>
        /// Entries are all lowercase; the ToLower call turns the last one into
        /// "tribe_exiletribe_h0" to match the others.
        /// </summary>
        private static readonly ReadOnlyCollection<string> EssentialEventsIds = new ReadOnlyCollection<string>(
            new List<string>()
            {
                "city_expeditionfailed_h0",
                EventId_newclandiscovered,
                EventId_unassigntravelers,
                EventId_encounterNoTribe,
                EventId_epidemicbegincrisis,
                EventId_epidemicalertcrisis,
                EventId_epidemicbackcrisis,
                EventId_epidemicovercrisis,
                "Tribe_ExileTribe_H0".ToLower()
            });

        /// <summary>
        /// Unlike EssentialEventsIds, these IDs keep their mixed case.
        /// </summary>
        public static readonly IReadOnlyCollection<string> NotesIds = new string[]
        {
            "City_Freeze_H0",
            "City_DeathAndRebirthNote_H0",
            "City_VintagePlaylistNote_H0",
            "City_DreamOrNightmareNote_H0",
            "City_DollBirthCertificateNote_H0",
            "City_SwallowtailConspiracyNote_H0",
            "City_TheEventPoemNote_H0",
            "City_IvoGarzasNewsfeedNote_H0",
            "City_IvoGarzasGoodbyeNote_H0",
            "City_JeremysNote_H0",
            "City_SkeletonsNote_H0",
            "City_TheDamHistory3Note_H0",
            "City_TheDamHistory2Note_H0",
            "City_TheDamHistoryNote_H0",
            "City_HeatwaveInAfricaNote_H0",
            "City_60DaysCrisisReportNote_H0",
            "City_PermafrostPandemicNote_H0",
            "City_ColdFusionArticleNote_H0",
            "City_ProxiesManifestoNote_H0",
            "City_CMENote_H0",
            "City_AncientRelicNote_H0",
            "City_WaterSoupRecipe_H0",
            "City_BusinessMagazineArticle_H0",
            "City_KiaraGrahamNote_H0",
            "City_UrbanLegend_H0",
            "City_RemissionMemoir_H0",
            "City_USPresidentSpeech_H0",
            "City_SwallowtailSuccessNote_H0",
            "City_HandwrittenNote_H0",
            "City_LetterToSanta_H0",
            "City_SaltNote1_H0",
            "City_SaltNote2_H0",
            "City_OneMansTrash_H0",
            "City_AgeOfDiscoveries_H0",
            "City_OurBrightFuture_H0",
            "City_TroublesomeTimes_H0",
            "City_NWOExposed_H0",
            "City_PoliceRaportPart1_H0",
            "City_PoliceRaportPart2_H0",
            "City_PsychoterapistsNotes_H0",
        };

        /// <summary>
        /// Filled by Zenject; Initialize tests it with Unity's bool conversion, so a missing
        /// manager keeps every hub.
        /// </summary>
        [Inject]
        private PCScenarioManager ScenarioManager;

        /// <summary>
        /// Forwarded to the state's Initialize together with the filtered hubs.
        /// </summary>
        public bool IgnoreEventsPresenceProbablility = false;

        public void Initialize()
        {
            // Debug builds keep WIP hubs so they can be tested; other builds load only hubs whose
            // Data.WIP is false.
            List<PCGameEventHubAsset> hubAssetsList = UnityEngine.Debug.isDebugBuild ? HubAssetSet.GetAssets().ToList() : HubAssetSet.GetAssets().Where(hub => !hub.Data.WIP).ToList();

            // Walks backwards so RemoveAt shifts only entries that have already been visited.
            for (int i = hubAssetsList.Count - 1; i >= 0; i--)
            {
                // Unity's overloaded == also reports destroyed asset references as null, so such
                // entries are logged and dropped.
                if (hubAssetsList[i] == null)
                {
                    UnityEngine.Debug.LogError($"Null asset at HubAssetSet at position [{i}]");
                    hubAssetsList.RemoveAt(i);
                }
                else
                {
                    // Filter events here due to avoid Lazy loading
                    bool containsByHubTag = ScenarioManager && ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.AvailableEvents.Intersect(hubAssetsList[i].Data.Tag).Count() > 0 : true;
                    // A hub survives if any of its tags or its ID is in the scenario's
                    // AvailableEvents. For example, with AvailableEvents {"x"}, a hub with ID "x"
                    // and tags {"y"} has no tag match but an ID match, so it is kept. With no
                    // scenario manager or no scenario to run, both flags are true and every hub is
                    // kept.
                    bool containsByHubID = ScenarioManager && ScenarioManager.ScenarioToRun ? ScenarioManager.ScenarioToRun.AvailableEvents.Contains(hubAssetsList[i].Data.ID) : true;

                    if (!containsByHubTag && !containsByHubID)
                    {
                        hubAssetsList.RemoveAt(i);
                    }
                }
            }

            // Hubs are handed over first, then the variable sheet, through two separate Initialize
            // overloads.
            GetState().Initialize(hubAssetsList, IgnoreEventsPresenceProbablility);
            GetState().Initialize(Variables);
        }

        /// <summary>
        /// With the default AssetPath and an ID of "42", the result is
        /// "Assets/SO/GameEvents/PCGameEvent42.asset". Hubs and choices share this folder and
        /// prefix, so a hub and a choice with the same ID map to the same path.
        /// </summary>
        private string GetEventsAssetPath<T>(T data) where T : UnityQuickSheet.IBaseData
        {
            return $"{AssetPath}/PCGameEvent{data.ID}.asset";
        }

        public override List<IXRANEX.VMAbstractAssetSet> GetAssetSets()
        {
            return new List<IXRANEX.VMAbstractAssetSet>
            {
                HubAssetSet,
                ChoiceAssetSet,
                CrisesAssetSet
            };
        }

        public void RefreshEventsAssets()
        {
            // Hubs and choices are refreshed in one call, so the linking pass that follows sees
            // both sets updated.
            RefreshAssetSet(GetDefaultRefreshTuple(HubAssetSet.Data.WorksheetName, ChoiceAssetSet.Data.WorksheetName));
        }

        public void RefreshCrisesAssets()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(CrisesAssetSet.Data.WorksheetName));
        }

        /// <summary>
        /// A set is reloaded only if it is assigned and ShouldRefreshAssetSet matches its worksheet
        /// name; the returned additive flag is passed straight to the reload. Crises are reloaded
        /// with null path and asset arguments, unlike hubs and choices.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            bool hasAnySetBeenRefreshed = false;

            if (HubAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, HubAssetSet.Data.WorksheetName, out bool hubIsAdditive))
            {
                hasAnySetBeenRefreshed = true;
                if (HubAssetSet.RefreshDataSetWithAssets(GetEventsAssetPath, HubAssetSet.DefaultAssetTuple, hubIsAdditive))
                    UnityEngine.Debug.Log("Refresh successful!!!");
            }
            if (ChoiceAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, ChoiceAssetSet.Data.WorksheetName, out bool choicesIsAdditive))
            {
                hasAnySetBeenRefreshed = true;
                if (ChoiceAssetSet.RefreshDataSetWithAssets(GetEventsAssetPath, ChoiceAssetSet.DefaultAssetTuple, choicesIsAdditive))
                    UnityEngine.Debug.Log("Refresh successful!!!");
            }
            if (CrisesAssetSet && ShouldRefreshAssetSet(fileNamesWithIsAdditive, CrisesAssetSet.Data.WorksheetName, out bool crisesIsAdditive))
            {
                hasAnySetBeenRefreshed = true;
                if (CrisesAssetSet.RefreshDataSetWithAssets(null, null, crisesIsAdditive))
                    UnityEngine.Debug.Log("Refresh successful!!!");
            }

            // If no set matched, the parsing and validation passes are skipped entirely.
            if (!hasAnySetBeenRefreshed)
                return;

            //parsing conditions before other stuffs. PCGameEvents requires some ConditionRequirements it parse

            foreach (var choice in ChoiceAssetSet.GetAssets())
            {
                // Each choice is parsed in its own try block, so one bad entry logs its ID and the
                // remaining choices are still processed.
                try
                {
                    choice.ParseConditions();
                    // The dependency check compares against the number of parsed condition
                    // descriptions, so it must run after ParseConditions.
                    PCConditionManager.CheckIfDependenciesIsCorrect(choice.Data.Dependencies, choice.ConditionDescriptionsReadOnly.Count, choice.Data.ID);
                    PCConditionManager.CheckIfDependenciesIsCorrect(choice.Data.PotentialDependencies, choice.PotentialConditionDescriptionsReadOnly.Count, choice.Data.ID);
                    choice.ParseEffects();
                }
                catch (Exception)
                {
                    Debug.LogError("Incorrect data for choice " + choice.Data.ID);
                }
            }

            // Every hub in the set is processed, not only newly refreshed ones, after all choices
            // have been parsed.
            foreach (var hub in HubAssetSet.GetAssets())
            {
                try
                {
                    hub.ParseConditions();
                    PCConditionManager.CheckIfDependenciesIsCorrect(hub.Data.Dependencies, hub.ConditionDescriptionsReadOnly.Count, hub.Data.ID);

                    // A choice belongs to a hub when its Parent equals the hub's ID; the choices
                    // keep the order of ChoiceAssetSet.
                    hub.SetChoices(ChoiceAssetSet.GetAssets().Where(choice => choice.Data.Parent == hub.Data.ID).ToList());
                    hub.ParseEffects();
                }
                catch (Exception)
                {
                    Debug.LogError("Incorrect data for hub " + hub.Data.ID);
                }
            }

            var hubsAssets = HubAssetSet.GetAssets();

            foreach (var choice in ChoiceAssetSet.GetAssets())
            {
                // Choices with an empty Child are skipped; a Child naming no hub is only logged,
                // and the choice is left as it is.
                if (!choice.Data.Child.IsNullOrEmpty() && hubsAssets.Find(hub => hub.Data.ID == choice.Data.Child) == null)
                    Debug.LogError("Event with id [" + choice.Data.Child + "] is child of [" + choice.Data.ID + "] but there is no such event");
            }
        }

        /// <summary>
        /// Adds or remove spaces relatively to operators to let Regex (split by space)
        /// used inside PCDataManager.StringToList work correctly
        /// </summary>
        public static string FixDataString(string sourceDataString, IXRANEX.VMScriptableObject parentEvent)
        {
            // Null or empty input returns an empty string without logging.
            string strResult = "";

            if (!string.IsNullOrEmpty(sourceDataString))
            {
                strResult = sourceDataString;

                char previousChar = '\0';
                // Scans from the second character on; a space is inserted wherever an operator character
                // from "!<>=" meets a non-operator character, so "a>=5" becomes "a >= 5" while
                // ">=" stays joined. The first character is never checked.
                for (int i = 1; i < strResult.Length; i++)
                {
                    // Positions next to an existing space are left alone; the regex below
                    // collapses any extra spaces.
                    if (strResult[i] != ' ' && previousChar != ' ')
                    {
                        if ("!<>=".Contains(strResult[i]) != "!<>=".Contains(previousChar))
                        {
                            strResult = strResult.Insert(i, " ");
                            // Steps past the inserted space so that the shifted original character
                            // is not compared again.
                            i++;
                        }
                    }
                    previousChar = strResult[i];
                }

                //avoid duplicating spaces
                strResult = Regex.Replace(strResult, @"\s+", " ").Trim(' ');

                //space before dot eg. "var ." is not handled properly by PCDataManager
                previousChar = '\0';
                // The bound stops at Length-1 so that strResult[i + 1] stays in range. For
                // example, "var . x" loses both spaces next to the dot and becomes "var.x".
                for (int i = 1; i < strResult.Length - 1; i++)
                {
                    // && binds tighter than ||, so this removes a space that directly follows a
                    // dot or directly precedes one.
                    if (previousChar == '.' && strResult[i] == ' ' || strResult[i] == ' ' && strResult[i + 1] == '.') //remove space before dot
                    {
                        strResult = strResult.Remove(i, 1);
                        // Steps back so that the character shifted into position i is examined
                        // again.
                        i--;
                    }
                    previousChar = strResult[i];
                }

                // Any change is logged with the parent event, so data that needed normalizing can
                // be found in the sheets.
                if (!strResult.Equals(sourceDataString))
                {
                    Debug.LogError($"FixDataString: [{sourceDataString}]\nto:                       [{strResult}] in {parentEvent}");
                }
            }

            return strResult;
        }
    }
}
