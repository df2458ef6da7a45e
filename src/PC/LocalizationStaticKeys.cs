/*
 * Holds, as string constants, the localization term ids that code looks up by name, with one
 * region per sheet. Inside each region the constants are kept in ordinal order of their key, and
 * the regions are ordered by sheet name in the same way. A value can go to GetTranslationFromId
 * for a plain translation. It can also go to LocalizationManagerState.NextTranslationFromId, which
 * rotates through the term's variants and falls back to a plain translation when the term has
 * none.
 */
namespace PC
{
    /// <summary>
    /// Localization term ids that code names directly, as "Sheet/Key". A constant is named
    /// SHEET_Key: the sheet in capitals, then the key, e.g. LOGS_Log_IdleBuilding is
    /// "Logs/Log_IdleBuilding". Read them with GetTranslationFromId.
    /// </summary>
    public static class LocalizationStaticKeys
    {
        #region ActorsTitles

        /// <summary>
        /// Each constant is a compile-time const, so its string is copied into every piece of code
        /// that uses it when that code is compiled. A changed id reaches those users only after
        /// they are rebuilt. The constants can also serve as switch cases and attribute arguments.
        /// </summary>
        public const string ACTORSTITLES_IsChief_Title = "ActorsTitles/IsChief_Title";

        #endregion

        #region BuildingPanel

        /// <summary>
        /// The value must be the full "Sheet/Key" id, because the constant name drops the slash.
        /// Here the slash falls between "BuildingPanel" and "ScavengerFlagLimit".
        /// </summary>
        public const string BUILDINGPANEL_ScavengerFlagLimit = "BuildingPanel/ScavengerFlagLimit";

        #endregion

        #region BuildingsDescriptions

        /// <summary>
        /// Only the first underscore of a constant name divides sheet from key; later underscores
        /// belong to the key. Here BUILDINGSDESCRIPTIONS_LeisureBuildings_Shared_Description splits
        /// into the sheet "BuildingsDescriptions" and the key
        /// "LeisureBuildings_Shared_Description".
        /// </summary>
        public const string BUILDINGSDESCRIPTIONS_LeisureBuildings_Shared_Description = "BuildingsDescriptions/LeisureBuildings_Shared_Description";

        #endregion

        #region Citizen

        /// <summary>
        /// A region holds only the keys code names directly, so the Citizen sheet appears with just
        /// these two.
        /// </summary>
        public const string CITIZEN_AffectedByTraitsPrefix = "Citizen/AffectedByTraitsPrefix";
        public const string CITIZEN_Murder = "Citizen/Murder";

        #endregion

        #region ConditionalLeadersComments

        /// <summary>
        /// Keys keep their capitals as written in the sheet, "DisAgree" included, both in the value
        /// and in the constant name.
        /// </summary>
        public const string CONDITIONALLEADERSCOMMENTS_LeaderComment_Backing_DisAgree = "ConditionalLeadersComments/LeaderComment_Backing_DisAgree";
        public const string CONDITIONALLEADERSCOMMENTS_LeaderComment_Event_Default = "ConditionalLeadersComments/LeaderComment_Event_Default";
        /// <summary>
        /// This key comes after Event_Default because a string sorts after any string that is its
        /// prefix.
        /// </summary>
        public const string CONDITIONALLEADERSCOMMENTS_LeaderComment_Event_DefaultDisAgree = "ConditionalLeadersComments/LeaderComment_Event_DefaultDisAgree";

        #endregion

        #region Ideologies

        /// <summary>
        /// Each of the four ideology keys (NewWorld or OldWorld, then Autocracy or Liberty) comes
        /// as a _Description and _Name pair.
        /// </summary>
        public const string IDEOLOGIES_NewWorldAutocracy_Description = "Ideologies/NewWorldAutocracy_Description";
        public const string IDEOLOGIES_NewWorldAutocracy_Name = "Ideologies/NewWorldAutocracy_Name";
        public const string IDEOLOGIES_NewWorldLiberty_Description = "Ideologies/NewWorldLiberty_Description";
        public const string IDEOLOGIES_NewWorldLiberty_Name = "Ideologies/NewWorldLiberty_Name";
        public const string IDEOLOGIES_OldWorldAutocracy_Description = "Ideologies/OldWorldAutocracy_Description";
        public const string IDEOLOGIES_OldWorldAutocracy_Name = "Ideologies/OldWorldAutocracy_Name";
        public const string IDEOLOGIES_OldWorldLiberty_Description = "Ideologies/OldWorldLiberty_Description";
        public const string IDEOLOGIES_OldWorldLiberty_Name = "Ideologies/OldWorldLiberty_Name";
        /// <summary>
        /// The Radical_ forms have only a _Name key, and they sort after all the plain ideology
        /// keys because "R" comes after "N" and "O".
        /// </summary>
        public const string IDEOLOGIES_Radical_NewWorldAutocracy_Name = "Ideologies/Radical_NewWorldAutocracy_Name";
        public const string IDEOLOGIES_Radical_NewWorldLiberty_Name = "Ideologies/Radical_NewWorldLiberty_Name";
        public const string IDEOLOGIES_Radical_OldWorldAutocracy_Name = "Ideologies/Radical_OldWorldAutocracy_Name";
        public const string IDEOLOGIES_Radical_OldWorldLiberty_Name = "Ideologies/Radical_OldWorldLiberty_Name";

        #endregion

        #region Law

        /// <summary>
        /// Both Law keys repeat the sheet name in the key itself, so the constant name reads
        /// LAW_Law_ and the value "Law/Law_".
        /// </summary>
        public const string LAW_Law_Warning_NeedsMoreOfAResource = "Law/Law_Warning_NeedsMoreOfAResource";
        public const string LAW_Law_Warning_RetrieveCooldownIsOn = "Law/Law_Warning_RetrieveCooldownIsOn";

        #endregion

        #region Logs

        /// <summary>
        /// Keys with digits keep them as they are, so the constant name may contain "30" right
        /// after the sheet prefix.
        /// </summary>
        public const string LOGS_Log_30PercentHunger = "Logs/Log_30PercentHunger";
        public const string LOGS_Log_30PercentSick = "Logs/Log_30PercentSick";
        public const string LOGS_Log_30PercentThirst = "Logs/Log_30PercentThirst";
        public const string LOGS_Log_BuildingConstructed_Main = "Logs/Log_BuildingConstructed_Main";
        public const string LOGS_Log_BuildingConstructed_WorkforceLabel = "Logs/Log_BuildingConstructed_WorkforceLabel";
        public const string LOGS_Log_BuildingConstructed_WorkforceLabel_NoWorkers = "Logs/Log_BuildingConstructed_WorkforceLabel_NoWorkers";
        /// <summary>
        /// In ordinal order an uppercase letter sorts before an underscore. That is why
        /// Log_BuildingReclaim_Main stands before Log_Building_Closed.
        /// </summary>
        public const string LOGS_Log_BuildingReclaim_Main = "Logs/Log_BuildingReclaim_Main";
        public const string LOGS_Log_Building_Closed = "Logs/Log_Building_Closed";
        public const string LOGS_Log_Building_Open = "Logs/Log_Building_Open";
        public const string LOGS_Log_CitizensHealed = "Logs/Log_CitizensHealed";
        public const string LOGS_Log_CitizensInfected = "Logs/Log_CitizensInfected";
        public const string LOGS_Log_CrimeCrisis = "Logs/Log_CrimeCrisis";
        public const string LOGS_Log_CrimeSurgeEnds = "Logs/Log_CrimeSurgeEnds";
        public const string LOGS_Log_Death = "Logs/Log_Death";
        public const string LOGS_Log_DepositCleared = "Logs/Log_DepositCleared";
        public const string LOGS_Log_DiseaseSource_DiseaseSpreadInDistrict = "Logs/Log_DiseaseSource_DiseaseSpreadInDistrict";
        public const string LOGS_Log_DiseaseSource_Event = "Logs/Log_DiseaseSource_Event";
        public const string LOGS_Log_DiseaseSource_FromCluster = "Logs/Log_DiseaseSource_FromCluster";
        public const string LOGS_Log_DiseaseSource_FromToken = "Logs/Log_DiseaseSource_FromToken";
        public const string LOGS_Log_Expedition_Fail = "Logs/Log_Expedition_Fail";
        public const string LOGS_Log_FarFromWarehouse = "Logs/Log_FarFromWarehouse";
        public const string LOGS_Log_IdleBuilding = "Logs/Log_IdleBuilding";
        public const string LOGS_Log_IdleScavengerCamp = "Logs/Log_IdleScavengerCamp";
        public const string LOGS_Log_LawInstant_Ended = "Logs/Log_LawInstant_Ended";
        public const string LOGS_Log_LawSuspension_NotEnoughResources = "Logs/Log_LawSuspension_NotEnoughResources";
        public const string LOGS_Log_LongPathFromResidence = "Logs/Log_LongPathFromResidence";
        public const string LOGS_Log_OverworkedMagazines = "Logs/Log_OverworkedMagazines";
        public const string LOGS_Log_PersonInjured = "Logs/Log_PersonInjured";
        public const string LOGS_Log_QuestAppeared = "Logs/Log_QuestAppeared";
        public const string LOGS_Log_QuestConditionsNoLogerFulfilled = "Logs/Log_QuestConditionsNoLogerFulfilled";
        public const string LOGS_Log_RelationshipChange = "Logs/Log_RelationshipChange";
        /// <summary>
        /// The Deterioration and Improvement keys come in Begin, Drop, Rise and Stop groups. Both
        /// groups sort between Log_RelationshipChange and Log_RelationshipChange_Many because "D"
        /// and "I" come before "M".
        /// </summary>
        public const string LOGS_Log_RelationshipChange_Deterioration_Begin = "Logs/Log_RelationshipChange_Deterioration_Begin";
        public const string LOGS_Log_RelationshipChange_Deterioration_Drop = "Logs/Log_RelationshipChange_Deterioration_Drop";
        public const string LOGS_Log_RelationshipChange_Deterioration_Rise = "Logs/Log_RelationshipChange_Deterioration_Rise";
        public const string LOGS_Log_RelationshipChange_Deterioration_Stop = "Logs/Log_RelationshipChange_Deterioration_Stop";
        public const string LOGS_Log_RelationshipChange_Improvement_Begin = "Logs/Log_RelationshipChange_Improvement_Begin";
        public const string LOGS_Log_RelationshipChange_Improvement_Drop = "Logs/Log_RelationshipChange_Improvement_Drop";
        public const string LOGS_Log_RelationshipChange_Improvement_Rise = "Logs/Log_RelationshipChange_Improvement_Rise";
        public const string LOGS_Log_RelationshipChange_Improvement_Stop = "Logs/Log_RelationshipChange_Improvement_Stop";
        public const string LOGS_Log_RelationshipChange_Many = "Logs/Log_RelationshipChange_Many";
        public const string LOGS_Log_RelationshipChange_Normalization = "Logs/Log_RelationshipChange_Normalization";
        public const string LOGS_Log_ResourceStolen = "Logs/Log_ResourceStolen";
        public const string LOGS_Log_SicknessInDistrict = "Logs/Log_SicknessInDistrict";
        public const string LOGS_Log_TransferEnded = "Logs/Log_TransferEnded";
        public const string LOGS_Log_TribeExile = "Logs/Log_TribeExile";
        public const string LOGS_Log_TribeReadyToUpgrade = "Logs/Log_TribeReadyToUpgrade";
        public const string LOGS_Log_UnrestCrisis = "Logs/Log_UnrestCrisis";
        /// <summary>
        /// Keys starting with Task_ also live in the Logs sheet, so the prefix follows the sheet
        /// (LOGS_) and not the key's own start. The Task_ keys sort after every Log_ key because
        /// "T" comes after "L".
        /// </summary>
        public const string LOGS_Task_Health_DemandDescription = "Logs/Task_Health_DemandDescription";
        public const string LOGS_Task_Homelessness_DemandDescription = "Logs/Task_Homelessness_DemandDescription";
        public const string LOGS_Task_Hunger_DemandDescription = "Logs/Task_Hunger_DemandDescription";
        public const string LOGS_Task_IdleScavengerCamp = "Logs/Task_IdleScavengerCamp";
        public const string LOGS_Task_Poisoning_DemandDescription = "Logs/Task_Poisoning_DemandDescription";
        public const string LOGS_Task_RelationshipCrisis = "Logs/Task_RelationshipCrisis";
        public const string LOGS_Task_Thirst_DemandDescription = "Logs/Task_Thirst_DemandDescription";
        public const string LOGS_Task_TribeReadyToUpgrade = "Logs/Task_TribeReadyToUpgrade";
        public const string LOGS_Task_UnrestCrisis = "Logs/Task_UnrestCrisis";

        #endregion

        #region Notifications

        /// <summary>
        /// Notification keys end with _Notification or _Warning_, or start with ScreenInfo_, or
        /// neither. The constants keep the key exactly as written, with no suffix dropped.
        /// </summary>
        public const string NOTIFICATIONS_AlmostNoResourcesInRange_Notification = "Notifications/AlmostNoResourcesInRange_Notification";
        public const string NOTIFICATIONS_AreaInaccessible_Notification = "Notifications/AreaInaccessible_Notification";
        public const string NOTIFICATIONS_NewClanJoined_Notification = "Notifications/NewClanJoined_Notification";
        public const string NOTIFICATIONS_NewDistrictCreated_Notification = "Notifications/NewDistrictCreated_Notification";
        public const string NOTIFICATIONS_NewPeopleJoined_Notification = "Notifications/NewPeopleJoined_Notification";
        public const string NOTIFICATIONS_NoResourcesInRange_Notification = "Notifications/NoResourcesInRange_Notification";
        /// <summary>
        /// The two PlatformCantBeBuilt warnings share a key prefix and differ only in their last
        /// part, NoConnection and TooFar.
        /// </summary>
        public const string NOTIFICATIONS_PlatformCantBeBuilt_Warning_NoConnection = "Notifications/PlatformCantBeBuilt_Warning_NoConnection";
        public const string NOTIFICATIONS_PlatformCantBeBuilt_Warning_TooFar = "Notifications/PlatformCantBeBuilt_Warning_TooFar";
        public const string NOTIFICATIONS_ScavengerCampArrived_Notification = "Notifications/ScavengerCampArrived_Notification";
        public const string NOTIFICATIONS_ScreenInfo_BuildUnavailableTerrain = "Notifications/ScreenInfo_BuildUnavailableTerrain";
        public const string NOTIFICATIONS_ScreenInfo_CrossingDistrictsBorders = "Notifications/ScreenInfo_CrossingDistrictsBorders";
        public const string NOTIFICATIONS_ScreenInfo_IslandUnavailable = "Notifications/ScreenInfo_IslandUnavailable";
        public const string NOTIFICATIONS_ScreenInfo_NoWarehouseInRange = "Notifications/ScreenInfo_NoWarehouseInRange";
        public const string NOTIFICATIONS_ScreenInfo_WrongTile = "Notifications/ScreenInfo_WrongTile";
        public const string NOTIFICATIONS_StorageLimitAlmostReached_Notification = "Notifications/StorageLimitAlmostReached_Notification";
        public const string NOTIFICATIONS_StorageLimitReached_Notification = "Notifications/StorageLimitReached_Notification";
        public const string NOTIFICATIONS_UpcomingCrisisNotification = "Notifications/UpcomingCrisisNotification";

        #endregion

        #region PauseMenuView

        /// <summary>
        /// Sorting is by character code, so this key's fifth character "A" (65) puts it before the
        /// InputAction_ keys, whose fifth character is "t" (116).
        /// </summary>
        public const string PAUSEMENUVIEW_InpuAction_Quests = "PauseMenuView/InpuAction_Quests";
        public const string PAUSEMENUVIEW_InputAction_Building = "PauseMenuView/InputAction_Building";
        public const string PAUSEMENUVIEW_InputAction_ClanRelations = "PauseMenuView/InputAction_ClanRelations";
        public const string PAUSEMENUVIEW_InputAction_ClanSummary = "PauseMenuView/InputAction_ClanSummary";
        public const string PAUSEMENUVIEW_InputAction_Districts = "PauseMenuView/InputAction_Districts";
        public const string PAUSEMENUVIEW_InputAction_FastForward = "PauseMenuView/InputAction_FastForward";
        public const string PAUSEMENUVIEW_InputAction_Filters = "PauseMenuView/InputAction_Filters";
        public const string PAUSEMENUVIEW_InputAction_FocusOnLastLogEvent = "PauseMenuView/InputAction_FocusOnLastLogEvent";
        public const string PAUSEMENUVIEW_InputAction_Forward = "PauseMenuView/InputAction_Forward";
        public const string PAUSEMENUVIEW_InputAction_MoveCameraBackward = "PauseMenuView/InputAction_MoveCameraBackward";
        public const string PAUSEMENUVIEW_InputAction_MoveCameraForward = "PauseMenuView/InputAction_MoveCameraForward";
        public const string PAUSEMENUVIEW_InputAction_MoveCameraLeft = "PauseMenuView/InputAction_MoveCameraLeft";
        public const string PAUSEMENUVIEW_InputAction_MoveCameraRight = "PauseMenuView/InputAction_MoveCameraRight";
        public const string PAUSEMENUVIEW_InputAction_OpenLawTree = "PauseMenuView/InputAction_OpenLawTree";
        public const string PAUSEMENUVIEW_InputAction_OpenTechTree = "PauseMenuView/InputAction_OpenTechTree";
        public const string PAUSEMENUVIEW_InputAction_Pause = "PauseMenuView/InputAction_Pause";
        public const string PAUSEMENUVIEW_InputAction_Play = "PauseMenuView/InputAction_Play";
        public const string PAUSEMENUVIEW_InputAction_RotateBuilding = "PauseMenuView/InputAction_RotateBuilding";
        public const string PAUSEMENUVIEW_InputAction_RotateLeft = "PauseMenuView/InputAction_RotateLeft";
        public const string PAUSEMENUVIEW_InputAction_RotateRight = "PauseMenuView/InputAction_RotateRight";
        public const string PAUSEMENUVIEW_InputAction_Scavenge = "PauseMenuView/InputAction_Scavenge";
        public const string PAUSEMENUVIEW_InputAction_SlowDownTime = "PauseMenuView/InputAction_SlowDownTime";
        public const string PAUSEMENUVIEW_InputAction_SpeedUpTime = "PauseMenuView/InputAction_SpeedUpTime";
        public const string PAUSEMENUVIEW_InputAction_TiltCameraDown = "PauseMenuView/InputAction_TiltCameraDown";
        public const string PAUSEMENUVIEW_InputAction_TiltCameraUp = "PauseMenuView/InputAction_TiltCameraUp";
        public const string PAUSEMENUVIEW_InputAction_ZoomIn = "PauseMenuView/InputAction_ZoomIn";
        public const string PAUSEMENUVIEW_InputAction_ZoomOut = "PauseMenuView/InputAction_ZoomOut";
        /// <summary>
        /// QuickLoadButton and QuickSaveButton follow all the InputAction_ keys, because "Q" sorts
        /// after "I".
        /// </summary>
        public const string PAUSEMENUVIEW_QuickLoadButton = "PauseMenuView/QuickLoadButton";
        public const string PAUSEMENUVIEW_QuickSaveButton = "PauseMenuView/QuickSaveButton";
        /// <summary>
        /// The Settings_ keys sit at the end of the region, sorted again by character code:
        /// ButtonsColor_Blue before ButtonsColor_Green, and LanguageSexHe before LanguageSexShe.
        /// </summary>
        public const string PAUSEMENUVIEW_Settings_ButtonsColor_Blue = "PauseMenuView/Settings_ButtonsColor_Blue";
        public const string PAUSEMENUVIEW_Settings_ButtonsColor_Green = "PauseMenuView/Settings_ButtonsColor_Green";
        public const string PAUSEMENUVIEW_Settings_LanguageSexHe = "PauseMenuView/Settings_LanguageSexHe";
        public const string PAUSEMENUVIEW_Settings_LanguageSexShe = "PauseMenuView/Settings_LanguageSexShe";

        #endregion

        #region QuestsNames

        /// <summary>
        /// A sheet with a single key used from code still gets its own region, as QuestsNames does
        /// here.
        /// </summary>
        public const string QUESTSNAMES_Quest_StoryIntroduction_Name = "QuestsNames/Quest_StoryIntroduction_Name";

        #endregion

        #region RadioPanel

        /// <summary>
        /// Key parts that are already in capitals are kept as they stand in both the constant name
        /// and the value.
        /// </summary>
        public const string RADIOPANEL_ExpeditionWarning_NoBuoyantSC = "RadioPanel/ExpeditionWarning_NoBuoyantSC";

        #endregion

        #region TOOLTIPDESCRIPTIONS

        /// <summary>
        /// This sheet's name is itself in capitals, so the sheet part of the constant name and the
        /// sheet part of the value match letter for letter.
        /// </summary>
        public const string TOOLTIPDESCRIPTIONS_AndLabel = "TOOLTIPDESCRIPTIONS/AndLabel";
        public const string TOOLTIPDESCRIPTIONS_AroundLabel = "TOOLTIPDESCRIPTIONS/AroundLabel";
        /// <summary>
        /// The Crime keys sort by their next differing part: LevelActive before LevelInactive, and
        /// Level before Statistics.
        /// </summary>
        public const string TOOLTIPDESCRIPTIONS_CrimeLevelActiveLabel = "TOOLTIPDESCRIPTIONS/CrimeLevelActiveLabel";
        public const string TOOLTIPDESCRIPTIONS_CrimeLevelInactiveLabel = "TOOLTIPDESCRIPTIONS/CrimeLevelInactiveLabel";
        public const string TOOLTIPDESCRIPTIONS_CrimeStatisticsHeaderLabel = "TOOLTIPDESCRIPTIONS/CrimeStatisticsHeaderLabel";
        public const string TOOLTIPDESCRIPTIONS_CrimeStatisticsInjuredLabel = "TOOLTIPDESCRIPTIONS/CrimeStatisticsInjuredLabel";
        public const string TOOLTIPDESCRIPTIONS_CrimeStatisticsStolenLabel = "TOOLTIPDESCRIPTIONS/CrimeStatisticsStolenLabel";
        /// <summary>
        /// The Epidemic keys follow the Crime keys and come before InfectedTooltipCurrentChance,
        /// because "C" &lt; "E" &lt; "I".
        /// </summary>
        public const string TOOLTIPDESCRIPTIONS_EpidemicCurrentCasesLabel = "TOOLTIPDESCRIPTIONS/EpidemicCurrentCasesLabel";
        public const string TOOLTIPDESCRIPTIONS_EpidemicEstimatedCasesLabel = "TOOLTIPDESCRIPTIONS/EpidemicEstimatedCasesLabel";
        public const string TOOLTIPDESCRIPTIONS_EpidemicHealthcareCapacityLabel = "TOOLTIPDESCRIPTIONS/EpidemicHealthcareCapacityLabel";
        public const string TOOLTIPDESCRIPTIONS_EpidemicLocationLabel = "TOOLTIPDESCRIPTIONS/EpidemicLocationLabel";
        public const string TOOLTIPDESCRIPTIONS_EpidemicOutOfControlLabel = "TOOLTIPDESCRIPTIONS/EpidemicOutOfControlLabel";
        public const string TOOLTIPDESCRIPTIONS_EpidemicStrengthLabel = "TOOLTIPDESCRIPTIONS/EpidemicStrengthLabel";
        public const string TOOLTIPDESCRIPTIONS_EpidemicUnderControlLabel = "TOOLTIPDESCRIPTIONS/EpidemicUnderControlLabel";
        /// <summary>
        /// A new constant goes into the region of its sheet at its ordinal place, with the sheet
        /// name in capitals and the key copied exactly. A new sheet gets its own region in the same
        /// order.
        /// </summary>
        public const string TOOLTIPDESCRIPTIONS_InfectedTooltipCurrentChance = "TOOLTIPDESCRIPTIONS/InfectedTooltipCurrentChance";

        #endregion
    }
}
