/*
 * Holds fixed string identifiers for quests, institute and warehouse levels and one node, and
 * converts between the starting-sequence enum and sequence ID strings. The manager state keys its
 * starting sequences by data ID, so EStartingIDKeyToString must return exactly the ID written in
 * the matching sequence asset; otherwise TryTriggerSequenceById and MarkAsShownSequenceById log an
 * error and do nothing. StringToEStartingIDKey reverses the mapping by running every enum value
 * through EStartingIDKeyToString, so a new enum value needs a switch case to be found in either
 * direction.
 */
using UnityEngine;
using IXRANEX;
using System;

namespace PC.Onboarding
{
    [JsonIgnoreSerialization]
    public class OnboardingStaticKeys
    {
        public const string Quest_StoryIntroductionID = "Quest_StoryIntroduction";
        public const string Quest_StoryLawID = "Quest_StoryLaw";

        public const string Quest_StoryWarehouseID = "Quest_StoryWarehouse";

        public const string Quest_StoryNewMenFoundID = "Quest_StoryNewMenFound";
        public const string Quest_StoryProductionID = "Quest_StoryProduction";

        public const string Quest_StoryTentsID = "Quest_StoryTents";

        public const string Derelict_T1_Suburbs_set_13_C_QuestID = "Derelict_T1_Suburbs_set_13_C_Quest";

        public const string Institute_L0ID = "Institute_L0";
        public const string Institute_L1ID = "Institute_L1";
        public const string Institute_L2ID = "Institute_L2";

        /// <summary>
        /// Unlike the other constants these names carry no ID suffix, though the values follow the
        /// same pattern.
        /// </summary>
        public const string Warehouse_L0 = "Warehouse_L0";
        public const string Warehouse_L1 = "Warehouse_L1";
        public const string Warehouse_L2 = "Warehouse_L2";

        public const string ExperienceAcademy_NodeID = "ExperienceAcademy_Node";

        /// <summary>
        /// Its text is the common start of Warehouse_L0, Warehouse_L1 and Warehouse_L2.
        /// </summary>
        public const string WarehousePrefix = "Warehouse";

        /// <summary>
        /// Each listed case returns the enum member's own name as text, e.g. Seq_Roads_Panel gives
        /// "Seq_Roads_Panel".
        /// </summary>
        public static string EStartingIDKeyToString(PCDataOnboardingSequenceTuple.EStartingIDKey value)
        {
            switch (value)
            {
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Test01:
                    return "Seq_Test01";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Quest_QuestSummary:
                    return "Seq_Quest_QuestSummary";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_ScavengeExplore_01:
                    return "Seq_ScavengeExplore_01";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Encampment_WorkersCount:
                    return "Seq_Encampment_WorkersCount";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_TechTree_Button:
                    return "Seq_TechTree_Button";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Ruins_Panel:
                    return "Seq_Ruins_Panel";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Clan_ClanButton:
                    return "Seq_Clan_ClanButton";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Buildings_BuildingPanelButton:
                    return "Seq_Buildings_BuildingPanelButton";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Institute_Panel:
                    return "Seq_Institute_Panel";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Institute_Modes:
                    return "Seq_Institute_Modes";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Community_CommunityInfoButton:
                    return "Seq_Community_CommunityInfoButton";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Laws_LawCommiteeButton:
                    return "Seq_Laws_LawCommiteeButton";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Leisure_LeisureBuildingPanel:
                    return "Seq_Leisure_LeisureBuildingPanel";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Districts_DisctrictViewButton:
                    return "Seq_Districts_DisctrictViewButton";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Events_DialogueOptions:
                    return "Seq_Events_DialogueOptions";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Roads_Panel:
                    return "Seq_Roads_Panel";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_Camera_Movement:
                    return "Seq_Camera_Movement";
                case PCDataOnboardingSequenceTuple.EStartingIDKey.Seq_TechTree_MainTechs:
                    return "Seq_TechTree_MainTechs";
                // Any value without a case, None among them, logs an error and yields an empty
                // string.
                default:
                    Debug.LogError("this enum value is not added");
                    return "";
            }
        }

        /// <summary>
        /// Reverse lookup: tries every enum value and returns the first whose mapped string equals
        /// the input, e.g. "Seq_Camera_Movement" gives Seq_Camera_Movement, while "None" or an
        /// unknown string gives None.
        /// </summary>
        public static PCDataOnboardingSequenceTuple.EStartingIDKey StringToEStartingIDKey(string value)
        {
            foreach (PCDataOnboardingSequenceTuple.EStartingIDKey enumID in Enum.GetValues(typeof(PCDataOnboardingSequenceTuple.EStartingIDKey)))
            {
                // Input equal to "None" never matches, so it falls through to the None result; the
                // comparison is case-sensitive, so "seq_roads_panel" also gives None.
                if (value != PCDataOnboardingSequenceTuple.EStartingIDKey.None.ToString() && EStartingIDKeyToString(enumID) == value)
                {
                    return enumID;
                }
            }
            return PCDataOnboardingSequenceTuple.EStartingIDKey.None;
        }
    }
}
