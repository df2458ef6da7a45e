/*
 * Holds one serializable record of game-wide default values. Each value lives in a private field
 * marked [SerializeField] so Unity serializes it, and a public property with the same name minus
 * the underscore exposes it. Most properties pass their field straight through. A set of float
 * fields is instead exposed as int properties: reads divide by 0.1f and round, writes multiply by
 * 0.1f, and any negative value in either direction becomes -1. Some Vector2 fields get that
 * conversion per component and come back as Vector2Int. Nested tuple classes hold multi-part rows
 * and can be filled from a string array through ConvertToType.
 */
using System;
using UnityEngine;
using UnityQuickSheet;

/// <summary>
/// [Serializable] lets Unity serialize an instance of this class, using the private fields marked
/// with [SerializeField] below. The public properties themselves are not serialized.
/// </summary>
[Serializable]
public class PCDataDefaultsTuple : IBaseData
{
/// <summary>
/// The enum has a single member, so Small is both the only named choice and the value a new
/// instance's _EImmigrantsGroup holds, because an enum field starts at its zero value.
/// </summary>
public enum EImmigrantsGroup
{
    Small,
}


    /// <summary>
    /// _ID and the other single string fields have no initializer, so on a freshly constructed
    /// instance they are null. Array fields, by contrast, start as empty arrays.
    /// </summary>
    [SerializeField]
    string _ID;
    /// <summary>
    /// _BaseTickFrequency is read and written as a plain float. Compare _BaseTicksPerMilestone next
    /// to it, whose float is exposed through a scaled int property.
    /// </summary>
    [SerializeField]
    float _BaseTickFrequency;
    /// <summary>
    /// The number stored here is the serialized one. The BaseTicksPerMilestone property reports it
    /// multiplied by ten and rounded, so the int callers see is ten times the stored number.
    /// </summary>
    [SerializeField]
    float _BaseTicksPerMilestone;
    /// <summary>
    /// _CyclesPerMilestone is an int with a pass-through property, so unlike the tick fields around
    /// it no scaling applies.
    /// </summary>
    [SerializeField]
    int _CyclesPerMilestone;
    /// <summary>
    /// _BaseTicksPerCycle is also a scaled field. For example, a stored 2.4 reads through
    /// BaseTicksPerCycle as 24.
    /// </summary>
    [SerializeField]
    float _BaseTicksPerCycle;
    [SerializeField]
    float _CycleDelayedStartFactor;
    [SerializeField]
    float _StartingTimeOffset;
    /// <summary>
    /// _Phases and every other array field here start as zero-length arrays. A new instance
    /// therefore returns empty arrays rather than null, but a setter can still store null if handed
    /// null.
    /// </summary>
    [SerializeField]
    PhasesTuple[] _Phases = new PhasesTuple[0];
    [SerializeField]
    float _EmergencyShiftTicks;
    [SerializeField]
    bool _RestTimeAutoSpeed;
    [SerializeField]
    int _RoadTilesPerPrice;
    [SerializeField]
    float _BaseTicksPerLogisticTick;
    [SerializeField]
    int _LogisticPointsPerLogisticTick;
    [SerializeField]
    int _LogisticPointPerBasicTile;
    [SerializeField]
    int _LogisticPointPerBuildingTile;
    /// <summary>
    /// No length is fixed for _BaseLogisticPriorityPoints. A fresh instance holds none, so code
    /// indexing into it must check Length first.
    /// </summary>
    [SerializeField]
    int[] _BaseLogisticPriorityPoints = new int[0];
    [SerializeField]
    int _LogisticPriorityPointsPerWaiting;
    [SerializeField]
    int _MaximumAdditionalLogisticPriorityPoints;
    [SerializeField]
    int _MaxPlatformLength;
    [SerializeField]
    int _BillboardsClusterSize;
    [SerializeField]
    int _LongPathThreshold;
    [SerializeField]
    int _LongPathWorkslotResidenceThreshold;
    [SerializeField]
    int _LongDirectPathWorkslotResidenceThreshold;
    [SerializeField]
    int _LongPathProductionWarehouseThreshold;
    [SerializeField]
    int _ProductivityPerCitizen;
    [SerializeField]
    float _BaseTicksPerProductionTick;
    [SerializeField]
    float _DismantlePPFactor;
    [SerializeField]
    float _DismantleFactor;
    [SerializeField]
    float _UpgradeFactor;
    [SerializeField]
    float _ActivitySupplyCapacityPerResourceMultiply;
    [SerializeField]
    float _ActivityHeapCapacityPerResourceMultiply;
    [SerializeField]
    int _MassGatheringMaxCountOfSelectedGridCells;
    [SerializeField]
    int _WarehouseRange;
    [SerializeField]
    float _ConstructionChunk;
    [SerializeField]
    float _ScavengingDuration;
    [SerializeField]
    float _LowDepositPercent;
    /// <summary>
    /// _ScavengeRange is an int array stored and returned unchanged. None of the array fields go
    /// through the tenfold scaling that some single float fields get.
    /// </summary>
    [SerializeField]
    int[] _ScavengeRange = new int[0];
    [SerializeField]
    int _ScavengeObjectFoWUncovered;
    [SerializeField]
    float _WarningResourceDepletionCooldown;
    [SerializeField]
    int _WorkforcePrioritiesCount;
    [SerializeField]
    float[] _WorkforcePrioritiesLimits = new float[0];
    [SerializeField]
    float _NeedValueChangeTicks;
    /// <summary>
    /// The Vector2Int elements are kept exactly as serialized, with no per-component scaling.
    /// </summary>
    [SerializeField]
    Vector2Int[] _AvarageRelationProductivityModifiers = new Vector2Int[0];
    [SerializeField]
    int _ShackConstructionRadius;
    [SerializeField]
    int _ShackToWorkDistance;
    [SerializeField]
    int _ProductionPointsPerProductionTickInResourceFueledService;
    [SerializeField]
    float _LockUsedFulfillmentTime;
    [SerializeField]
    string[] _BlockActivityStatusEffectBrackets = new string[0];
    [SerializeField]
    int _MaxInfluenceValue;
    [SerializeField]
    float _MaxInfluenceGrowthLeisureThreshold;
    [SerializeField]
    float _InfluenceGrowthRatePerCitizen;
    [SerializeField]
    int _InfluenceDefaultValue;
    /// <summary>
    /// _SignalDetection is a float pair whose x and y are each scaled into a Vector2Int by the
    /// SignalDetection property. _SurvivorMarchTimer and the four event timing pairs below work the
    /// same way.
    /// </summary>
    [SerializeField]
    Vector2 _SignalDetection;
    [SerializeField]
    Vector2 _SurvivorMarchTimer;
    [SerializeField]
    int _ImmigrantsDeclinePenalty;
    /// <summary>
    /// This field is named after its enum type but exposed as ImmigrantsGroup.
    /// </summary>
    [SerializeField]
    EImmigrantsGroup _EImmigrantsGroup;
    [SerializeField]
    Vector2Int[] _ImmigrantsGroupsSizes = new Vector2Int[0];
    /// <summary>
    /// The probabilities are kept as strings. Nothing in this class parses or range-checks them, so
    /// whoever reads the array has to interpret each entry.
    /// </summary>
    [SerializeField]
    string[] _ImmigrantsGroupsProbability = new string[0];
    [SerializeField]
    float _RadioReceivingTime;
    [SerializeField]
    int _RadioReceivingCost;
    [SerializeField]
    int _PrefferedTribeChange;
    [SerializeField]
    int _RadioTerrainRevealRange;
    [SerializeField]
    string _StartingEventID;
    [SerializeField]
    float _EventRerollTime;
    [SerializeField]
    float _MiniEventRerollTime;
    [SerializeField]
    int _EventsCount;
    [SerializeField]
    int _MiniEventsCount;
    [SerializeField]
    Vector2 _EventsActivationTime;
    [SerializeField]
    Vector2 _MiniEventsActivationTime;
    [SerializeField]
    Vector2 _EventsStartCheckDelay;
    [SerializeField]
    Vector2 _MiniEventsStartCheckDelay;
    [SerializeField]
    float _MinIntervalBetweenEvents;
    [SerializeField]
    float _MinIntervalBetweenMiniEvents;
    [SerializeField]
    float _EventMarkerTime;
    [SerializeField]
    int _MaxSkillLevel;
    [SerializeField]
    string _TechTreeCurrency;
    [SerializeField]
    string[] _TechTreeAdvancementNodeThresholds = new string[0];
    [SerializeField]
    string[] _TechTreeNodesToIgnoreUiUnlockOnScenarioSetup = new string[0];
    [SerializeField]
    float _TribePartToBeMadeSick;
    [SerializeField]
    int[] _TribePartProbabilitiesToBeMadeSick = new int[0];
    [SerializeField]
    int _TribePartTicksToBeMadeSick;
    [SerializeField]
    int _MinimumCitizensPercentToShowStatusBanner;
    [SerializeField]
    float _MinDiseaseSpread;
    [SerializeField]
    float _MaxDiseaseSpread;
    [SerializeField]
    float _DefaultDiseaseSpreadingChance;
    /// <summary>
    /// _DiseaseBalancingModifierDifficultyLvlBrackets is one of several ...DifficultyLvl... float
    /// arrays. Their lengths are independent and unchecked here, so matching them up by index is up
    /// to the data.
    /// </summary>
    [SerializeField]
    float[] _DiseaseBalancingModifierDifficultyLvlBrackets = new float[0];
    [SerializeField]
    float _CitizenDiseaseImmunityPeriod;
    [SerializeField]
    int[] _DiseaseSpreadingChanceBrackets = new int[0];
    [SerializeField]
    string[] _DiseaseSpreadingChanceLabelsKeys = new string[0];
    [SerializeField]
    string[] _DiseaseSpreadPhases = new string[0];
    [SerializeField]
    float _DiseaseSpreadingInterval;
    /// <summary>
    /// _HerdImmunityChanceRange and the two range fields after it stay unscaled Vector2 values,
    /// unlike _SignalDetection or _EventsActivationTime.
    /// </summary>
    [SerializeField]
    Vector2 _HerdImmunityChanceRange;
    [SerializeField]
    Vector2 _DiseaseSpreadInfectionsRange;
    [SerializeField]
    Vector2 _DiseaseSpreadBetweenClustersRange;
    [SerializeField]
    DiseaseRecoveryChanceTuple[] _DiseaseRecoveryChance = new DiseaseRecoveryChanceTuple[0];
    [SerializeField]
    float[] _DiseaseRecoveryChanceDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float _DiseaseFXIntervalModifier;
    [SerializeField]
    float _DiseaseFXDuration;
    /// <summary>
    /// The four _DiseaseStrengthDatasLvl arrays are separate fields rather than one jagged array. A
    /// caller that picks a level has to pick the matching property too.
    /// </summary>
    [SerializeField]
    string[] _DiseaseStrengthDatasLvl0 = new string[0];
    [SerializeField]
    string[] _DiseaseStrengthDatasLvl1 = new string[0];
    [SerializeField]
    string[] _DiseaseStrengthDatasLvl2 = new string[0];
    [SerializeField]
    string[] _DiseaseStrengthDatasLvl3 = new string[0];
    [SerializeField]
    string _DefaultDiseaseStrength;
    [SerializeField]
    float _ProductionToExperienceRatio;
    [SerializeField]
    int[] _ExperienceThresholds = new int[0];
    [SerializeField]
    int _MaxTribeLevel;
    [SerializeField]
    int _TextbookExperience;
    [SerializeField]
    int _MortalityNotificationThreshold;
    [SerializeField]
    float _MortalityNotificationLifeTicks;
    [SerializeField]
    float _DeadCitizenStatusInBuildingLifeTicks;
    [SerializeField]
    float _NeedsFilterSamplingFrequencyTicks;
    [SerializeField]
    int _NeedsFilterHistoryMaxSamples;
    [SerializeField]
    string _ExtendedShiftStatus;
    [SerializeField]
    ExtendedShiftNeedTuple[] _ExtendedShiftNeed = new ExtendedShiftNeedTuple[0];
    [SerializeField]
    string _PositiveLawBackingStatus;
    [SerializeField]
    string _NegativeLawBackingStatus;
    [SerializeField]
    string _OverallPositiveLawBackingStatus;
    [SerializeField]
    string _OverallNegativeLawBackingStatus;
    [SerializeField]
    int _OverallPositiveLawBackingStatusThreshold;
    [SerializeField]
    int _OverallNegativeLawBackingStatusThreshold;
    /// <summary>
    /// _CrimeBrackets, _CrimeBrachetsNamesKeys, _CrimeThefts and _CrimeMurders are four independent
    /// arrays. Any code pairing them by index relies on the serialized data giving them matching
    /// lengths.
    /// </summary>
    [SerializeField]
    float[] _CrimeBrackets = new float[0];
    [SerializeField]
    string[] _CrimeBrachetsNamesKeys = new string[0];
    [SerializeField]
    float[] _CrimeThefts = new float[0];
    [SerializeField]
    float[] _CrimeMurders = new float[0];
    [SerializeField]
    int _CrimeExcludedPopulationThreshold;
    [SerializeField]
    float _CrimeLogInformationTime;
    [SerializeField]
    float _BaseTicksPerRelationTick;
    [SerializeField]
    float _RelationDefaultValue;
    [SerializeField]
    int _MaxTribesInCommunity;
    [SerializeField]
    float _PredefineVsPresetWhenTribeArriveChance;
    [SerializeField]
    float[] _EmergeTribePopulationBrackets = new float[0];
    /// <summary>
    /// _RelationBrackets, _RelationLabels, _RelationLabelsKeys and _RelationStatuses are likewise
    /// separate arrays whose lengths this class does not tie together.
    /// </summary>
    [SerializeField]
    int[] _RelationBrackets = new int[0];
    [SerializeField]
    string[] _RelationLabels = new string[0];
    [SerializeField]
    string[] _RelationLabelsKeys = new string[0];
    [SerializeField]
    string[] _RelationStatuses = new string[0];
    [SerializeField]
    float _DueExileOfTribeStatusesDuration;
    [SerializeField]
    string[] _DueExileOfTribeStatuses = new string[0];
    [SerializeField]
    string[] _RelationIdeologyDifferenceLabelsKeys = new string[0];
    [SerializeField]
    string[] _RelationContactLabelsKeys = new string[0];
    [SerializeField]
    float[] _ContactInDistrictsBrackets = new float[0];
    [SerializeField]
    float[] _RelationChangeInCaseOfSeparationBrackets = new float[0];
    [SerializeField]
    float[] _RelationChangeInCaseOfSeparation = new float[0];
    [SerializeField]
    float[] _SocialEncountersBrackets = new float[0];
    [SerializeField]
    int[] _RelationIdeologyChange = new int[0];
    [SerializeField]
    float _SocialEncountersMax;
    [SerializeField]
    int[] _ModifyRelationChangeTraitBrackets = new int[0];
    [SerializeField]
    int[] _ModifyRelationLevelTraitBrackets = new int[0];
    [SerializeField]
    int[] _UnrestBrackets = new int[0];
    [SerializeField]
    string[] _UnrestLabels = new string[0];
    [SerializeField]
    int _BaseUnrestMax;
    [SerializeField]
    int _RadicalIdeologyValue;
    [SerializeField]
    int _DefaultDeathUnrest;
    /// <summary>
    /// _DeathUnrestRange is already integral, so its property returns it unchanged, unlike the
    /// scaled Vector2 fields.
    /// </summary>
    [SerializeField]
    Vector2Int _DeathUnrestRange;
    [SerializeField]
    DeathUnrestStatusesTuple[] _DeathUnrestStatuses = new DeathUnrestStatusesTuple[0];
    /// <summary>
    /// The minimum and maximum comment intervals are two independent scaled fields. This class does
    /// not check that the minimum stays at or below the maximum.
    /// </summary>
    [SerializeField]
    float _MinTicksIntervalComments;
    [SerializeField]
    float _MaxTicksIntervalComments;
    [SerializeField]
    int _MinSecondsBetweenComments;
    [SerializeField]
    float _SecondsPerCommentSnippet;
    [SerializeField]
    int _DeliveryHeapFull;
    [SerializeField]
    int _DeliveryWHResourceDepleated;
    [SerializeField]
    int _DeliveryRecentlyServiced;
    [SerializeField]
    int _DeliveryHeapNeedsEmptying;
    [SerializeField]
    int _TransportSupplyInsufficientMaterials;
    [SerializeField]
    int _TransportRecentlyServiced;
    [SerializeField]
    float _RecentlyServedChangeInterval;
    [SerializeField]
    int _ConstructionBase;
    [SerializeField]
    int _EventRequestBase;
    [SerializeField]
    int _ScavengeBase;
    [SerializeField]
    float _DistanceWeightDivider;
    [SerializeField]
    int _ScavengeWHResourceDepleated;
    [SerializeField]
    int _DeliveryWHResourceNeed;
    [SerializeField]
    int _ScavengeResourceNeed;
    [SerializeField]
    int _WorkloadFactorTresholdMedium;
    [SerializeField]
    int _WorkloadFactorTresholdHigh;
    [SerializeField]
    int _WorkloadFactorWeightMultiplier;
    [SerializeField]
    float _WorkloadFactorCheckInterval;
    [SerializeField]
    float _ScavengersSlots;
    [SerializeField]
    float _PortersSlots;
    [SerializeField]
    float _BuildersSlots;
    [SerializeField]
    int _CitizenPerception;
    [SerializeField]
    int _MovingBuildingPerception;
    [SerializeField]
    int _StartingViewRange;
    [SerializeField]
    float _ScavengingDerelictDuration;
    [SerializeField]
    int _ExploreBase;
    [SerializeField]
    int _LocalStockTransferValue;
    [SerializeField]
    string[] _ResourceCountBracketsLabelsKeys = new string[0];
    [SerializeField]
    int[] _ResourceCountBrackets = new int[0];
    [SerializeField]
    string[] _ExpeditionRationList = new string[0];
    [SerializeField]
    string[] _ExpeditionDailyActivities = new string[0];
    [SerializeField]
    int _RationWarningAmount;
    [SerializeField]
    int _ExpeditionWorkerPreparationWeight;
    [SerializeField]
    int _SCResourcesLimit;
    [SerializeField]
    int _SCTravellersLimit;
    [SerializeField]
    int _SCMinimumExpeditors;
    [SerializeField]
    int _SCMinimumDays;
    [SerializeField]
    int _SCResourceDerelictRange;
    [SerializeField]
    int _ScavengeExploreApproachLimit;
    [SerializeField]
    string _UnexploredLocalizationPrefix;
    [SerializeField]
    int _ExplorationRange;
    [SerializeField]
    float _ExplorationActionTime;
    [SerializeField]
    float _ExplorationActionFlareSpawnTime;
    [SerializeField]
    float _ExplorationActionRevealTime;
    [SerializeField]
    float _StandardQuestCheckTime;
    [SerializeField]
    float _FirstQuestHardCheck;
    [SerializeField]
    float _FirstLeaderNeedsQuestCheckTime;
    [SerializeField]
    float _FirstLeaderLawsQuestCheckTime;
    [SerializeField]
    float _StandardLeaderNeedsQuestCheckTime;
    [SerializeField]
    float _StandardLeaderLawsQuestCheckTime;
    [SerializeField]
    float _QuestConditionsCheckTicks;
    [SerializeField]
    float _PrologueIntroDelay;
    [SerializeField]
    string[] _EventLagTriggeredByMainQuest = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByMinorQuest = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByNeedPromiseQuest = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByLawPromiseQuest = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByQuestSuccessOrFail = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByStandardEvent = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByMinorEvent = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByExplorationEvent1stApproach = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByExplorationEventNextApproach = new string[0];
    [SerializeField]
    string[] _EventLagTriggeredByCrisis = new string[0];
    [SerializeField]
    float _ExtraLagWhileCrisis;
    /// <summary>
    /// _MapSquaresSize is a Vector2Int passed through unchanged.
    /// </summary>
    [SerializeField]
    Vector2Int _MapSquaresSize;
    [SerializeField]
    string[] _MapSquaresTypes = new string[0];
    [SerializeField]
    string[] _MapSquaresTags = new string[0];
    [SerializeField]
    float _NotificationDisplayTime;
    [SerializeField]
    float _RelationshipChangeNotificationTriggerValue;
    /// <summary>
    /// Tuple arrays such as this one hold instances of the nested classes at the bottom of the
    /// type. Each element keeps its own fields.
    /// </summary>
    [SerializeField]
    MusicMoodsThresholdTuple[] _MusicMoodsThreshold = new MusicMoodsThresholdTuple[0];
    [SerializeField]
    int _CrisisMoodBonus;
    [SerializeField]
    int _AutoSaveSlots;
    [SerializeField]
    int _AutoSaveFrequency;
    [SerializeField]
    int _AutoSaveCooldown;
    [SerializeField]
    int _AverageBalanceCyclesCount;
    [SerializeField]
    int _MinBalanceValue;
    [SerializeField]
    int[] _MinimumCitizensForNewTribeBrackets = new int[0];
    [SerializeField]
    int[] _MaximumPrefferedTribeTierForBracket = new int[0];
    [SerializeField]
    int[] _CommunityCitizensBrackets = new int[0];
    [SerializeField]
    int[] _EncounterCitizensPerCommunityBracket = new int[0];
    [SerializeField]
    float[] _MaximumPercentageEncounterCitizensDeviation = new float[0];
    [SerializeField]
    float _PercentageOfPlayerAssignedMigrantsVsAutoassign;
    [SerializeField]
    float[] _OnMapResourcesDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float[] _StartingResourcesDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float[] _InfluenceGrowthRateDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float[] _EffectCityAddInfluencePositiveDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float[] _EffectCityAddInfluenceNegativeDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float[] _UnrestDifficultyLvlMultiplicatorBrackets = new float[0];
    [SerializeField]
    float[] _ProductionRateDifficultyLvlMultiplicatorBrackets = new float[0];
    /// <summary>
    /// The settings value arrays from here to the end are plain lookups, exposed by reference like
    /// every other array property.
    /// </summary>
    [SerializeField]
    float[] _TerrainPixelErrorSettingsValues = new float[0];
    [SerializeField]
    int[] _FogOfWarSamplesSettingsValues = new int[0];
    [SerializeField]
    int[] _MainLightShadowResolutionSettingsValues = new int[0];
    [SerializeField]
    int[] _TextureQualitySettingsValues = new int[0];
    [SerializeField]
    float[] _CameraSpeedSettingValues = new float[0];
    [SerializeField]
    float[] _ZoomSpeedSettingValues = new float[0];
    [SerializeField]
    float[] _MouseSensitivitySettingValues = new float[0];

    /// <summary>
    /// ID stores whatever reference it is given, including null. No trimming or uniqueness check
    /// happens here.
    /// </summary>
    public string ID
    {
        get => _ID;
        set => _ID = value;
    }
    public float BaseTickFrequency
    {
        get => _BaseTickFrequency;
        set => _BaseTickFrequency = value;
    }
    /// <summary>
    /// Reads the float field as a count ten times larger. A stored 12 gives RoundToInt(12 / 0.1f) =
    /// 120, and a stored 0.26 gives 2.6, rounded to 3. Any negative stored value, whether -0.3 or
    /// -50, returns exactly -1 rather than a scaled number.
    /// </summary>
    public int BaseTicksPerMilestone
    {
        // Dividing by 0.1f can land slightly off a whole number because 0.1f is not exact in
        // binary. RoundToInt absorbs that error, so whole tenths come back exact.
        get => _BaseTicksPerMilestone < 0 ? -1 : Mathf.RoundToInt(_BaseTicksPerMilestone / 0.1f);
        // Writing reverses the scale, so 120 is stored as 120 * 0.1f, about 12. Every negative
        // input is stored as -1, so a set of -5 later reads back as -1, not -5. Zero stays zero
        // both ways.
        set => _BaseTicksPerMilestone = value < 0 ? -1 : value * 0.1f;
    }
    public int CyclesPerMilestone
    {
        get => _CyclesPerMilestone;
        set => _CyclesPerMilestone = value;
    }
    /// <summary>
    /// Uses the same conversion. A stored 0.04 reads as RoundToInt(0.4) = 0, so a small positive
    /// stored value can read back as zero.
    /// </summary>
    public int BaseTicksPerCycle
    {
        get => _BaseTicksPerCycle < 0 ? -1 : Mathf.RoundToInt(_BaseTicksPerCycle / 0.1f);
        set => _BaseTicksPerCycle = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// CycleDelayedStartFactor is returned as the raw float, with no rounding and no -1 clamp.
    /// </summary>
    public float CycleDelayedStartFactor
    {
        get => _CycleDelayedStartFactor;
        set => _CycleDelayedStartFactor = value;
    }
    /// <summary>
    /// Because negatives collapse to -1, the only negative StartingTimeOffset this property can
    /// return is -1, whatever negative number was stored or set.
    /// </summary>
    public int StartingTimeOffset
    {
        get => _StartingTimeOffset < 0 ? -1 : Mathf.RoundToInt(_StartingTimeOffset / 0.1f);
        set => _StartingTimeOffset = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Returns the stored array itself, so changing an element through the result changes this
    /// instance's data. The setter also keeps the caller's array reference as is.
    /// </summary>
    public PhasesTuple[] Phases
    {
        get => _Phases;
        set => _Phases = value;
    }
    /// <summary>
    /// Returned as the raw float with no scaling or -1 clamp, so the number callers read is exactly
    /// the serialized one.
    /// </summary>
    public float EmergencyShiftTicks
    {
        get => _EmergencyShiftTicks;
        set => _EmergencyShiftTicks = value;
    }
    public bool RestTimeAutoSpeed
    {
        get => _RestTimeAutoSpeed;
        set => _RestTimeAutoSpeed = value;
    }
    public int RoadTilesPerPrice
    {
        get => _RoadTilesPerPrice;
        set => _RoadTilesPerPrice = value;
    }
    /// <summary>
    /// Scaled tenfold on read. A stored 0.5 reads as 5, and setting 5 stores about 0.5.
    /// </summary>
    public int BaseTicksPerLogisticTick
    {
        get => _BaseTicksPerLogisticTick < 0 ? -1 : Mathf.RoundToInt(_BaseTicksPerLogisticTick / 0.1f);
        set => _BaseTicksPerLogisticTick = value < 0 ? -1 : value * 0.1f;
    }
    public int LogisticPointsPerLogisticTick
    {
        get => _LogisticPointsPerLogisticTick;
        set => _LogisticPointsPerLogisticTick = value;
    }
    public int LogisticPointPerBasicTile
    {
        get => _LogisticPointPerBasicTile;
        set => _LogisticPointPerBasicTile = value;
    }
    public int LogisticPointPerBuildingTile
    {
        get => _LogisticPointPerBuildingTile;
        set => _LogisticPointPerBuildingTile = value;
    }
    /// <summary>
    /// Empty on a fresh instance. What each index means is decided by the code that reads the
    /// array, not here.
    /// </summary>
    public int[] BaseLogisticPriorityPoints
    {
        get => _BaseLogisticPriorityPoints;
        set => _BaseLogisticPriorityPoints = value;
    }
    public int LogisticPriorityPointsPerWaiting
    {
        get => _LogisticPriorityPointsPerWaiting;
        set => _LogisticPriorityPointsPerWaiting = value;
    }
    public int MaximumAdditionalLogisticPriorityPoints
    {
        get => _MaximumAdditionalLogisticPriorityPoints;
        set => _MaximumAdditionalLogisticPriorityPoints = value;
    }
    public int MaxPlatformLength
    {
        get => _MaxPlatformLength;
        set => _MaxPlatformLength = value;
    }
    public int BillboardsClusterSize
    {
        get => _BillboardsClusterSize;
        set => _BillboardsClusterSize = value;
    }
    public int LongPathThreshold
    {
        get => _LongPathThreshold;
        set => _LongPathThreshold = value;
    }
    public int LongPathWorkslotResidenceThreshold
    {
        get => _LongPathWorkslotResidenceThreshold;
        set => _LongPathWorkslotResidenceThreshold = value;
    }
    public int LongDirectPathWorkslotResidenceThreshold
    {
        get => _LongDirectPathWorkslotResidenceThreshold;
        set => _LongDirectPathWorkslotResidenceThreshold = value;
    }
    public int LongPathProductionWarehouseThreshold
    {
        get => _LongPathProductionWarehouseThreshold;
        set => _LongPathProductionWarehouseThreshold = value;
    }
    public int ProductivityPerCitizen
    {
        get => _ProductivityPerCitizen;
        set => _ProductivityPerCitizen = value;
    }
    /// <summary>
    /// A stored 1.27 gives 12.7 on read, and RoundToInt makes that 13. A stored value with more
    /// than one decimal place therefore does not survive a read-then-write round trip.
    /// </summary>
    public int BaseTicksPerProductionTick
    {
        get => _BaseTicksPerProductionTick < 0 ? -1 : Mathf.RoundToInt(_BaseTicksPerProductionTick / 0.1f);
        set => _BaseTicksPerProductionTick = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// DismantlePPFactor, DismantleFactor and UpgradeFactor are plain float pass-throughs that keep
    /// their fractions.
    /// </summary>
    public float DismantlePPFactor
    {
        get => _DismantlePPFactor;
        set => _DismantlePPFactor = value;
    }
    public float DismantleFactor
    {
        get => _DismantleFactor;
        set => _DismantleFactor = value;
    }
    public float UpgradeFactor
    {
        get => _UpgradeFactor;
        set => _UpgradeFactor = value;
    }
    public float ActivitySupplyCapacityPerResourceMultiply
    {
        get => _ActivitySupplyCapacityPerResourceMultiply;
        set => _ActivitySupplyCapacityPerResourceMultiply = value;
    }
    public float ActivityHeapCapacityPerResourceMultiply
    {
        get => _ActivityHeapCapacityPerResourceMultiply;
        set => _ActivityHeapCapacityPerResourceMultiply = value;
    }
    public int MassGatheringMaxCountOfSelectedGridCells
    {
        get => _MassGatheringMaxCountOfSelectedGridCells;
        set => _MassGatheringMaxCountOfSelectedGridCells = value;
    }
    public int WarehouseRange
    {
        get => _WarehouseRange;
        set => _WarehouseRange = value;
    }
    public float ConstructionChunk
    {
        get => _ConstructionChunk;
        set => _ConstructionChunk = value;
    }
    /// <summary>
    /// Scaled tenfold: a stored 3 reads as 30, and a stored -2 reads as -1.
    /// </summary>
    public int ScavengingDuration
    {
        get => _ScavengingDuration < 0 ? -1 : Mathf.RoundToInt(_ScavengingDuration / 0.1f);
        set => _ScavengingDuration = value < 0 ? -1 : value * 0.1f;
    }
    public float LowDepositPercent
    {
        get => _LowDepositPercent;
        set => _LowDepositPercent = value;
    }
    public int[] ScavengeRange
    {
        get => _ScavengeRange;
        set => _ScavengeRange = value;
    }
    public int ScavengeObjectFoWUncovered
    {
        get => _ScavengeObjectFoWUncovered;
        set => _ScavengeObjectFoWUncovered = value;
    }
    /// <summary>
    /// Setting 45 stores about 4.5, and reading gives back 45 after rounding. Setting any negative
    /// number leaves -1 in the field.
    /// </summary>
    public int WarningResourceDepletionCooldown
    {
        get => _WarningResourceDepletionCooldown < 0 ? -1 : Mathf.RoundToInt(_WarningResourceDepletionCooldown / 0.1f);
        set => _WarningResourceDepletionCooldown = value < 0 ? -1 : value * 0.1f;
    }
    public int WorkforcePrioritiesCount
    {
        get => _WorkforcePrioritiesCount;
        set => _WorkforcePrioritiesCount = value;
    }
    public float[] WorkforcePrioritiesLimits
    {
        get => _WorkforcePrioritiesLimits;
        set => _WorkforcePrioritiesLimits = value;
    }
    /// <summary>
    /// For large magnitudes, float precision can make a set-then-get return a nearby integer
    /// instead of the exact one. For ordinary small counts the rounding recovers the value.
    /// </summary>
    public int NeedValueChangeTicks
    {
        get => _NeedValueChangeTicks < 0 ? -1 : Mathf.RoundToInt(_NeedValueChangeTicks / 0.1f);
        set => _NeedValueChangeTicks = value < 0 ? -1 : value * 0.1f;
    }
    public Vector2Int[] AvarageRelationProductivityModifiers
    {
        get => _AvarageRelationProductivityModifiers;
        set => _AvarageRelationProductivityModifiers = value;
    }
    public int ShackConstructionRadius
    {
        get => _ShackConstructionRadius;
        set => _ShackConstructionRadius = value;
    }
    public int ShackToWorkDistance
    {
        get => _ShackToWorkDistance;
        set => _ShackToWorkDistance = value;
    }
    public int ProductionPointsPerProductionTickInResourceFueledService
    {
        get => _ProductionPointsPerProductionTickInResourceFueledService;
        set => _ProductionPointsPerProductionTickInResourceFueledService = value;
    }
    /// <summary>
    /// Same tenfold conversion. A stored 0.1 reads as 1, the smallest positive value that survives
    /// rounding.
    /// </summary>
    public int LockUsedFulfillmentTime
    {
        get => _LockUsedFulfillmentTime < 0 ? -1 : Mathf.RoundToInt(_LockUsedFulfillmentTime / 0.1f);
        set => _LockUsedFulfillmentTime = value < 0 ? -1 : value * 0.1f;
    }
    public string[] BlockActivityStatusEffectBrackets
    {
        get => _BlockActivityStatusEffectBrackets;
        set => _BlockActivityStatusEffectBrackets = value;
    }
    public int MaxInfluenceValue
    {
        get => _MaxInfluenceValue;
        set => _MaxInfluenceValue = value;
    }
    public float MaxInfluenceGrowthLeisureThreshold
    {
        get => _MaxInfluenceGrowthLeisureThreshold;
        set => _MaxInfluenceGrowthLeisureThreshold = value;
    }
    public float InfluenceGrowthRatePerCitizen
    {
        get => _InfluenceGrowthRatePerCitizen;
        set => _InfluenceGrowthRatePerCitizen = value;
    }
    public int InfluenceDefaultValue
    {
        get => _InfluenceDefaultValue;
        set => _InfluenceDefaultValue = value;
    }
    /// <summary>
    /// Builds a new Vector2Int on each read, scaling x and y separately. For example, a stored
    /// (1.5, -2) reads as (15, -1).
    /// </summary>
    public Vector2Int SignalDetection
    {
        // Each component has its own negative check, so one axis can come back as -1 while the
        // other is scaled normally.
        get => new Vector2Int(_SignalDetection.x < 0 ? -1 : Mathf.RoundToInt(_SignalDetection.x / 0.1f), _SignalDetection.y < 0 ? -1 : Mathf.RoundToInt(_SignalDetection.y / 0.1f));
        // The setter scales each component by 0.1f into a new Vector2, so setting (20, -3) stores
        // about (2, -1). Vector2Int is a struct, so changing a component of a value read from the
        // getter does not write back here.
        set => _SignalDetection = new Vector2(value.x < 0 ? -1 : value.x * 0.1f, value.y < 0 ? -1 : value.y * 0.1f);
    }
    /// <summary>
    /// Converted per component the same way. Nothing here enforces that x stays at or below y.
    /// </summary>
    public Vector2Int SurvivorMarchTimer
    {
        get => new Vector2Int(_SurvivorMarchTimer.x < 0 ? -1 : Mathf.RoundToInt(_SurvivorMarchTimer.x / 0.1f), _SurvivorMarchTimer.y < 0 ? -1 : Mathf.RoundToInt(_SurvivorMarchTimer.y / 0.1f));
        set => _SurvivorMarchTimer = new Vector2(value.x < 0 ? -1 : value.x * 0.1f, value.y < 0 ? -1 : value.y * 0.1f);
    }
    public int ImmigrantsDeclinePenalty
    {
        get => _ImmigrantsDeclinePenalty;
        set => _ImmigrantsDeclinePenalty = value;
    }
    /// <summary>
    /// Exposes _EImmigrantsGroup under a shorter name. With one enum member, the only named value
    /// is Small.
    /// </summary>
    public EImmigrantsGroup ImmigrantsGroup
    {
        get => _EImmigrantsGroup;
        set => _EImmigrantsGroup = value;
    }
    public Vector2Int[] ImmigrantsGroupsSizes
    {
        get => _ImmigrantsGroupsSizes;
        set => _ImmigrantsGroupsSizes = value;
    }
    /// <summary>
    /// Returned as the raw string array. Its length is not tied to ImmigrantsGroupsSizes by
    /// anything in this class.
    /// </summary>
    public string[] ImmigrantsGroupsProbability
    {
        get => _ImmigrantsGroupsProbability;
        set => _ImmigrantsGroupsProbability = value;
    }
    /// <summary>
    /// Scaled tenfold. A stored 7.5 reads as 75.
    /// </summary>
    public int RadioReceivingTime
    {
        get => _RadioReceivingTime < 0 ? -1 : Mathf.RoundToInt(_RadioReceivingTime / 0.1f);
        set => _RadioReceivingTime = value < 0 ? -1 : value * 0.1f;
    }
    public int RadioReceivingCost
    {
        get => _RadioReceivingCost;
        set => _RadioReceivingCost = value;
    }
    public int PrefferedTribeChange
    {
        get => _PrefferedTribeChange;
        set => _PrefferedTribeChange = value;
    }
    public int RadioTerrainRevealRange
    {
        get => _RadioTerrainRevealRange;
        set => _RadioTerrainRevealRange = value;
    }
    /// <summary>
    /// StartingEventID passes a plain string through; on a new instance it is null.
    /// </summary>
    public string StartingEventID
    {
        get => _StartingEventID;
        set => _StartingEventID = value;
    }
    /// <summary>
    /// EventRerollTime and MiniEventRerollTime below each store their own float, and both are
    /// scaled tenfold on read.
    /// </summary>
    public int EventRerollTime
    {
        get => _EventRerollTime < 0 ? -1 : Mathf.RoundToInt(_EventRerollTime / 0.1f);
        set => _EventRerollTime = value < 0 ? -1 : value * 0.1f;
    }
    public int MiniEventRerollTime
    {
        get => _MiniEventRerollTime < 0 ? -1 : Mathf.RoundToInt(_MiniEventRerollTime / 0.1f);
        set => _MiniEventRerollTime = value < 0 ? -1 : value * 0.1f;
    }
    public int EventsCount
    {
        get => _EventsCount;
        set => _EventsCount = value;
    }
    public int MiniEventsCount
    {
        get => _MiniEventsCount;
        set => _MiniEventsCount = value;
    }
    /// <summary>
    /// x and y are converted independently, so a stored (0.3, 0.04) reads as (3, 0). The conversion
    /// does not keep x at or below y.
    /// </summary>
    public Vector2Int EventsActivationTime
    {
        get => new Vector2Int(_EventsActivationTime.x < 0 ? -1 : Mathf.RoundToInt(_EventsActivationTime.x / 0.1f), _EventsActivationTime.y < 0 ? -1 : Mathf.RoundToInt(_EventsActivationTime.y / 0.1f));
        set => _EventsActivationTime = new Vector2(value.x < 0 ? -1 : value.x * 0.1f, value.y < 0 ? -1 : value.y * 0.1f);
    }
    public Vector2Int MiniEventsActivationTime
    {
        get => new Vector2Int(_MiniEventsActivationTime.x < 0 ? -1 : Mathf.RoundToInt(_MiniEventsActivationTime.x / 0.1f), _MiniEventsActivationTime.y < 0 ? -1 : Mathf.RoundToInt(_MiniEventsActivationTime.y / 0.1f));
        set => _MiniEventsActivationTime = new Vector2(value.x < 0 ? -1 : value.x * 0.1f, value.y < 0 ? -1 : value.y * 0.1f);
    }
    /// <summary>
    /// EventsStartCheckDelay and MiniEventsStartCheckDelay follow the same per-component rule. Any
    /// negative component reads as -1.
    /// </summary>
    public Vector2Int EventsStartCheckDelay
    {
        get => new Vector2Int(_EventsStartCheckDelay.x < 0 ? -1 : Mathf.RoundToInt(_EventsStartCheckDelay.x / 0.1f), _EventsStartCheckDelay.y < 0 ? -1 : Mathf.RoundToInt(_EventsStartCheckDelay.y / 0.1f));
        set => _EventsStartCheckDelay = new Vector2(value.x < 0 ? -1 : value.x * 0.1f, value.y < 0 ? -1 : value.y * 0.1f);
    }
    public Vector2Int MiniEventsStartCheckDelay
    {
        get => new Vector2Int(_MiniEventsStartCheckDelay.x < 0 ? -1 : Mathf.RoundToInt(_MiniEventsStartCheckDelay.x / 0.1f), _MiniEventsStartCheckDelay.y < 0 ? -1 : Mathf.RoundToInt(_MiniEventsStartCheckDelay.y / 0.1f));
        set => _MiniEventsStartCheckDelay = new Vector2(value.x < 0 ? -1 : value.x * 0.1f, value.y < 0 ? -1 : value.y * 0.1f);
    }
    /// <summary>
    /// A stored 12.34 reads as RoundToInt(123.4) = 123. The second decimal is lost on read, and
    /// writing 123 back stores about 12.3.
    /// </summary>
    public int MinIntervalBetweenEvents
    {
        get => _MinIntervalBetweenEvents < 0 ? -1 : Mathf.RoundToInt(_MinIntervalBetweenEvents / 0.1f);
        set => _MinIntervalBetweenEvents = value < 0 ? -1 : value * 0.1f;
    }
    public int MinIntervalBetweenMiniEvents
    {
        get => _MinIntervalBetweenMiniEvents < 0 ? -1 : Mathf.RoundToInt(_MinIntervalBetweenMiniEvents / 0.1f);
        set => _MinIntervalBetweenMiniEvents = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Scaled tenfold. Setting 0 stores 0 and reads 0; only strictly negative values become -1.
    /// </summary>
    public int EventMarkerTime
    {
        get => _EventMarkerTime < 0 ? -1 : Mathf.RoundToInt(_EventMarkerTime / 0.1f);
        set => _EventMarkerTime = value < 0 ? -1 : value * 0.1f;
    }
    public int MaxSkillLevel
    {
        get => _MaxSkillLevel;
        set => _MaxSkillLevel = value;
    }
    public string TechTreeCurrency
    {
        get => _TechTreeCurrency;
        set => _TechTreeCurrency = value;
    }
    public string[] TechTreeAdvancementNodeThresholds
    {
        get => _TechTreeAdvancementNodeThresholds;
        set => _TechTreeAdvancementNodeThresholds = value;
    }
    public string[] TechTreeNodesToIgnoreUiUnlockOnScenarioSetup
    {
        get => _TechTreeNodesToIgnoreUiUnlockOnScenarioSetup;
        set => _TechTreeNodesToIgnoreUiUnlockOnScenarioSetup = value;
    }
    /// <summary>
    /// TribePartToBeMadeSick is a plain float, and TribePartTicksToBeMadeSick below is a plain int.
    /// Neither is scaled.
    /// </summary>
    public float TribePartToBeMadeSick
    {
        get => _TribePartToBeMadeSick;
        set => _TribePartToBeMadeSick = value;
    }
    public int[] TribePartProbabilitiesToBeMadeSick
    {
        get => _TribePartProbabilitiesToBeMadeSick;
        set => _TribePartProbabilitiesToBeMadeSick = value;
    }
    public int TribePartTicksToBeMadeSick
    {
        get => _TribePartTicksToBeMadeSick;
        set => _TribePartTicksToBeMadeSick = value;
    }
    public int MinimumCitizensPercentToShowStatusBanner
    {
        get => _MinimumCitizensPercentToShowStatusBanner;
        set => _MinimumCitizensPercentToShowStatusBanner = value;
    }
    public float MinDiseaseSpread
    {
        get => _MinDiseaseSpread;
        set => _MinDiseaseSpread = value;
    }
    public float MaxDiseaseSpread
    {
        get => _MaxDiseaseSpread;
        set => _MaxDiseaseSpread = value;
    }
    public float DefaultDiseaseSpreadingChance
    {
        get => _DefaultDiseaseSpreadingChance;
        set => _DefaultDiseaseSpreadingChance = value;
    }
    public float[] DiseaseBalancingModifierDifficultyLvlBrackets
    {
        get => _DiseaseBalancingModifierDifficultyLvlBrackets;
        set => _DiseaseBalancingModifierDifficultyLvlBrackets = value;
    }
    /// <summary>
    /// Scaled tenfold. A stored 20 reads as 200.
    /// </summary>
    public int CitizenDiseaseImmunityPeriod
    {
        get => _CitizenDiseaseImmunityPeriod < 0 ? -1 : Mathf.RoundToInt(_CitizenDiseaseImmunityPeriod / 0.1f);
        set => _CitizenDiseaseImmunityPeriod = value < 0 ? -1 : value * 0.1f;
    }
    public int[] DiseaseSpreadingChanceBrackets
    {
        get => _DiseaseSpreadingChanceBrackets;
        set => _DiseaseSpreadingChanceBrackets = value;
    }
    public string[] DiseaseSpreadingChanceLabelsKeys
    {
        get => _DiseaseSpreadingChanceLabelsKeys;
        set => _DiseaseSpreadingChanceLabelsKeys = value;
    }
    public string[] DiseaseSpreadPhases
    {
        get => _DiseaseSpreadPhases;
        set => _DiseaseSpreadPhases = value;
    }
    /// <summary>
    /// Scaled like the other interval properties. A stored -0.5 reads as -1, not -5.
    /// </summary>
    public int DiseaseSpreadingInterval
    {
        get => _DiseaseSpreadingInterval < 0 ? -1 : Mathf.RoundToInt(_DiseaseSpreadingInterval / 0.1f);
        set => _DiseaseSpreadingInterval = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Returned unscaled as a Vector2, so fractional components survive, unlike the Vector2Int
    /// properties built from scaled floats.
    /// </summary>
    public Vector2 HerdImmunityChanceRange
    {
        get => _HerdImmunityChanceRange;
        set => _HerdImmunityChanceRange = value;
    }
    public Vector2 DiseaseSpreadInfectionsRange
    {
        get => _DiseaseSpreadInfectionsRange;
        set => _DiseaseSpreadInfectionsRange = value;
    }
    public Vector2 DiseaseSpreadBetweenClustersRange
    {
        get => _DiseaseSpreadBetweenClustersRange;
        set => _DiseaseSpreadBetweenClustersRange = value;
    }
    /// <summary>
    /// Each tuple pairs an int with an unscaled float, so the chance value keeps its fraction.
    /// </summary>
    public DiseaseRecoveryChanceTuple[] DiseaseRecoveryChance
    {
        get => _DiseaseRecoveryChance;
        set => _DiseaseRecoveryChance = value;
    }
    public float[] DiseaseRecoveryChanceDifficultyLvlMultiplicatorBrackets
    {
        get => _DiseaseRecoveryChanceDifficultyLvlMultiplicatorBrackets;
        set => _DiseaseRecoveryChanceDifficultyLvlMultiplicatorBrackets = value;
    }
    /// <summary>
    /// Read through the same tenfold rounding even though the name says modifier. A stored 0.75
    /// gives 7.5, which RoundToInt turns into 8, so fractions finer than 0.1 are lost.
    /// </summary>
    public int DiseaseFXIntervalModifier
    {
        get => _DiseaseFXIntervalModifier < 0 ? -1 : Mathf.RoundToInt(_DiseaseFXIntervalModifier / 0.1f);
        set => _DiseaseFXIntervalModifier = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Scaled tenfold. A stored 2 reads as 20.
    /// </summary>
    public int DiseaseFXDuration
    {
        get => _DiseaseFXDuration < 0 ? -1 : Mathf.RoundToInt(_DiseaseFXDuration / 0.1f);
        set => _DiseaseFXDuration = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// The matching Lvl1, Lvl2 and Lvl3 properties below work the same way, each returning its own
    /// array reference.
    /// </summary>
    public string[] DiseaseStrengthDatasLvl0
    {
        get => _DiseaseStrengthDatasLvl0;
        set => _DiseaseStrengthDatasLvl0 = value;
    }
    public string[] DiseaseStrengthDatasLvl1
    {
        get => _DiseaseStrengthDatasLvl1;
        set => _DiseaseStrengthDatasLvl1 = value;
    }
    public string[] DiseaseStrengthDatasLvl2
    {
        get => _DiseaseStrengthDatasLvl2;
        set => _DiseaseStrengthDatasLvl2 = value;
    }
    public string[] DiseaseStrengthDatasLvl3
    {
        get => _DiseaseStrengthDatasLvl3;
        set => _DiseaseStrengthDatasLvl3 = value;
    }
    /// <summary>
    /// DefaultDiseaseStrength is a single string, null on a new instance, with no link checked
    /// against the level arrays.
    /// </summary>
    public string DefaultDiseaseStrength
    {
        get => _DefaultDiseaseStrength;
        set => _DefaultDiseaseStrength = value;
    }
    public float ProductionToExperienceRatio
    {
        get => _ProductionToExperienceRatio;
        set => _ProductionToExperienceRatio = value;
    }
    /// <summary>
    /// ExperienceThresholds is returned as stored. This class does not check that the entries are
    /// ascending.
    /// </summary>
    public int[] ExperienceThresholds
    {
        get => _ExperienceThresholds;
        set => _ExperienceThresholds = value;
    }
    public int MaxTribeLevel
    {
        get => _MaxTribeLevel;
        set => _MaxTribeLevel = value;
    }
    public int TextbookExperience
    {
        get => _TextbookExperience;
        set => _TextbookExperience = value;
    }
    public int MortalityNotificationThreshold
    {
        get => _MortalityNotificationThreshold;
        set => _MortalityNotificationThreshold = value;
    }
    /// <summary>
    /// Scaled tenfold. A stored 5 reads as 50, and setting 50 stores about 5.
    /// </summary>
    public int MortalityNotificationLifeTicks
    {
        get => _MortalityNotificationLifeTicks < 0 ? -1 : Mathf.RoundToInt(_MortalityNotificationLifeTicks / 0.1f);
        set => _MortalityNotificationLifeTicks = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Uses the same conversion as MortalityNotificationLifeTicks but reads its own field.
    /// </summary>
    public int DeadCitizenStatusInBuildingLifeTicks
    {
        get => _DeadCitizenStatusInBuildingLifeTicks < 0 ? -1 : Mathf.RoundToInt(_DeadCitizenStatusInBuildingLifeTicks / 0.1f);
        set => _DeadCitizenStatusInBuildingLifeTicks = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Scaled tenfold, while NeedsFilterHistoryMaxSamples below is a plain int.
    /// </summary>
    public int NeedsFilterSamplingFrequencyTicks
    {
        get => _NeedsFilterSamplingFrequencyTicks < 0 ? -1 : Mathf.RoundToInt(_NeedsFilterSamplingFrequencyTicks / 0.1f);
        set => _NeedsFilterSamplingFrequencyTicks = value < 0 ? -1 : value * 0.1f;
    }
    public int NeedsFilterHistoryMaxSamples
    {
        get => _NeedsFilterHistoryMaxSamples;
        set => _NeedsFilterHistoryMaxSamples = value;
    }
    public string ExtendedShiftStatus
    {
        get => _ExtendedShiftStatus;
        set => _ExtendedShiftStatus = value;
    }
    /// <summary>
    /// Each ExtendedShiftNeedTuple pairs a string with an int. The array is exposed by reference.
    /// </summary>
    public ExtendedShiftNeedTuple[] ExtendedShiftNeed
    {
        get => _ExtendedShiftNeed;
        set => _ExtendedShiftNeed = value;
    }
    public string PositiveLawBackingStatus
    {
        get => _PositiveLawBackingStatus;
        set => _PositiveLawBackingStatus = value;
    }
    public string NegativeLawBackingStatus
    {
        get => _NegativeLawBackingStatus;
        set => _NegativeLawBackingStatus = value;
    }
    public string OverallPositiveLawBackingStatus
    {
        get => _OverallPositiveLawBackingStatus;
        set => _OverallPositiveLawBackingStatus = value;
    }
    public string OverallNegativeLawBackingStatus
    {
        get => _OverallNegativeLawBackingStatus;
        set => _OverallNegativeLawBackingStatus = value;
    }
    /// <summary>
    /// The positive and negative thresholds are two independent ints. No ordering between them is
    /// enforced here.
    /// </summary>
    public int OverallPositiveLawBackingStatusThreshold
    {
        get => _OverallPositiveLawBackingStatusThreshold;
        set => _OverallPositiveLawBackingStatusThreshold = value;
    }
    public int OverallNegativeLawBackingStatusThreshold
    {
        get => _OverallNegativeLawBackingStatusThreshold;
        set => _OverallNegativeLawBackingStatusThreshold = value;
    }
    /// <summary>
    /// Float brackets returned as stored. Ordering and length checks are left to the code that
    /// reads them.
    /// </summary>
    public float[] CrimeBrackets
    {
        get => _CrimeBrackets;
        set => _CrimeBrackets = value;
    }
    public string[] CrimeBrachetsNamesKeys
    {
        get => _CrimeBrachetsNamesKeys;
        set => _CrimeBrachetsNamesKeys = value;
    }
    public float[] CrimeThefts
    {
        get => _CrimeThefts;
        set => _CrimeThefts = value;
    }
    public float[] CrimeMurders
    {
        get => _CrimeMurders;
        set => _CrimeMurders = value;
    }
    public int CrimeExcludedPopulationThreshold
    {
        get => _CrimeExcludedPopulationThreshold;
        set => _CrimeExcludedPopulationThreshold = value;
    }
    /// <summary>
    /// Scaled tenfold. A stored 3.2 reads as 32.
    /// </summary>
    public int CrimeLogInformationTime
    {
        get => _CrimeLogInformationTime < 0 ? -1 : Mathf.RoundToInt(_CrimeLogInformationTime / 0.1f);
        set => _CrimeLogInformationTime = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// Scaled tenfold. A stored 1 reads as 10, and a stored 0 reads as 0.
    /// </summary>
    public int BaseTicksPerRelationTick
    {
        get => _BaseTicksPerRelationTick < 0 ? -1 : Mathf.RoundToInt(_BaseTicksPerRelationTick / 0.1f);
        set => _BaseTicksPerRelationTick = value < 0 ? -1 : value * 0.1f;
    }
    public float RelationDefaultValue
    {
        get => _RelationDefaultValue;
        set => _RelationDefaultValue = value;
    }
    public int MaxTribesInCommunity
    {
        get => _MaxTribesInCommunity;
        set => _MaxTribesInCommunity = value;
    }
    public float PredefineVsPresetWhenTribeArriveChance
    {
        get => _PredefineVsPresetWhenTribeArriveChance;
        set => _PredefineVsPresetWhenTribeArriveChance = value;
    }
    public float[] EmergeTribePopulationBrackets
    {
        get => _EmergeTribePopulationBrackets;
        set => _EmergeTribePopulationBrackets = value;
    }
    public int[] RelationBrackets
    {
        get => _RelationBrackets;
        set => _RelationBrackets = value;
    }
    public string[] RelationLabels
    {
        get => _RelationLabels;
        set => _RelationLabels = value;
    }
    public string[] RelationLabelsKeys
    {
        get => _RelationLabelsKeys;
        set => _RelationLabelsKeys = value;
    }
    public string[] RelationStatuses
    {
        get => _RelationStatuses;
        set => _RelationStatuses = value;
    }
    /// <summary>
    /// Scaled tenfold. Its statuses array below is a separate string array with no length tie.
    /// </summary>
    public int DueExileOfTribeStatusesDuration
    {
        get => _DueExileOfTribeStatusesDuration < 0 ? -1 : Mathf.RoundToInt(_DueExileOfTribeStatusesDuration / 0.1f);
        set => _DueExileOfTribeStatusesDuration = value < 0 ? -1 : value * 0.1f;
    }
    public string[] DueExileOfTribeStatuses
    {
        get => _DueExileOfTribeStatuses;
        set => _DueExileOfTribeStatuses = value;
    }
    public string[] RelationIdeologyDifferenceLabelsKeys
    {
        get => _RelationIdeologyDifferenceLabelsKeys;
        set => _RelationIdeologyDifferenceLabelsKeys = value;
    }
    public string[] RelationContactLabelsKeys
    {
        get => _RelationContactLabelsKeys;
        set => _RelationContactLabelsKeys = value;
    }
    public float[] ContactInDistrictsBrackets
    {
        get => _ContactInDistrictsBrackets;
        set => _ContactInDistrictsBrackets = value;
    }
    public float[] RelationChangeInCaseOfSeparationBrackets
    {
        get => _RelationChangeInCaseOfSeparationBrackets;
        set => _RelationChangeInCaseOfSeparationBrackets = value;
    }
    public float[] RelationChangeInCaseOfSeparation
    {
        get => _RelationChangeInCaseOfSeparation;
        set => _RelationChangeInCaseOfSeparation = value;
    }
    public float[] SocialEncountersBrackets
    {
        get => _SocialEncountersBrackets;
        set => _SocialEncountersBrackets = value;
    }
    public int[] RelationIdeologyChange
    {
        get => _RelationIdeologyChange;
        set => _RelationIdeologyChange = value;
    }
    public float SocialEncountersMax
    {
        get => _SocialEncountersMax;
        set => _SocialEncountersMax = value;
    }
    public int[] ModifyRelationChangeTraitBrackets
    {
        get => _ModifyRelationChangeTraitBrackets;
        set => _ModifyRelationChangeTraitBrackets = value;
    }
    public int[] ModifyRelationLevelTraitBrackets
    {
        get => _ModifyRelationLevelTraitBrackets;
        set => _ModifyRelationLevelTraitBrackets = value;
    }
    public int[] UnrestBrackets
    {
        get => _UnrestBrackets;
        set => _UnrestBrackets = value;
    }
    public string[] UnrestLabels
    {
        get => _UnrestLabels;
        set => _UnrestLabels = value;
    }
    public int BaseUnrestMax
    {
        get => _BaseUnrestMax;
        set => _BaseUnrestMax = value;
    }
    public int RadicalIdeologyValue
    {
        get => _RadicalIdeologyValue;
        set => _RadicalIdeologyValue = value;
    }
    public int DefaultDeathUnrest
    {
        get => _DefaultDeathUnrest;
        set => _DefaultDeathUnrest = value;
    }
    /// <summary>
    /// Returned unchanged, because the field is already a Vector2Int.
    /// </summary>
    public Vector2Int DeathUnrestRange
    {
        get => _DeathUnrestRange;
        set => _DeathUnrestRange = value;
    }
    /// <summary>
    /// Each DeathUnrestStatusesTuple holds two strings and an int. The array is exposed by
    /// reference.
    /// </summary>
    public DeathUnrestStatusesTuple[] DeathUnrestStatuses
    {
        get => _DeathUnrestStatuses;
        set => _DeathUnrestStatuses = value;
    }
    /// <summary>
    /// Both the min and max interval getters scale their own float, so stored (4, 9) reads as 40
    /// and 90.
    /// </summary>
    public int MinTicksIntervalComments
    {
        get => _MinTicksIntervalComments < 0 ? -1 : Mathf.RoundToInt(_MinTicksIntervalComments / 0.1f);
        set => _MinTicksIntervalComments = value < 0 ? -1 : value * 0.1f;
    }
    public int MaxTicksIntervalComments
    {
        get => _MaxTicksIntervalComments < 0 ? -1 : Mathf.RoundToInt(_MaxTicksIntervalComments / 0.1f);
        set => _MaxTicksIntervalComments = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// MinSecondsBetweenComments is a plain int and SecondsPerCommentSnippet below is a plain
    /// float. Neither is multiplied by ten.
    /// </summary>
    public int MinSecondsBetweenComments
    {
        get => _MinSecondsBetweenComments;
        set => _MinSecondsBetweenComments = value;
    }
    public float SecondsPerCommentSnippet
    {
        get => _SecondsPerCommentSnippet;
        set => _SecondsPerCommentSnippet = value;
    }
    public int DeliveryHeapFull
    {
        get => _DeliveryHeapFull;
        set => _DeliveryHeapFull = value;
    }
    public int DeliveryWHResourceDepleated
    {
        get => _DeliveryWHResourceDepleated;
        set => _DeliveryWHResourceDepleated = value;
    }
    public int DeliveryRecentlyServiced
    {
        get => _DeliveryRecentlyServiced;
        set => _DeliveryRecentlyServiced = value;
    }
    public int DeliveryHeapNeedsEmptying
    {
        get => _DeliveryHeapNeedsEmptying;
        set => _DeliveryHeapNeedsEmptying = value;
    }
    public int TransportSupplyInsufficientMaterials
    {
        get => _TransportSupplyInsufficientMaterials;
        set => _TransportSupplyInsufficientMaterials = value;
    }
    public int TransportRecentlyServiced
    {
        get => _TransportRecentlyServiced;
        set => _TransportRecentlyServiced = value;
    }
    /// <summary>
    /// Scaled tenfold. A stored 0.3 reads as 3.
    /// </summary>
    public int RecentlyServedChangeInterval
    {
        get => _RecentlyServedChangeInterval < 0 ? -1 : Mathf.RoundToInt(_RecentlyServedChangeInterval / 0.1f);
        set => _RecentlyServedChangeInterval = value < 0 ? -1 : value * 0.1f;
    }
    public int ConstructionBase
    {
        get => _ConstructionBase;
        set => _ConstructionBase = value;
    }
    public int EventRequestBase
    {
        get => _EventRequestBase;
        set => _EventRequestBase = value;
    }
    public int ScavengeBase
    {
        get => _ScavengeBase;
        set => _ScavengeBase = value;
    }
    public float DistanceWeightDivider
    {
        get => _DistanceWeightDivider;
        set => _DistanceWeightDivider = value;
    }
    public int ScavengeWHResourceDepleated
    {
        get => _ScavengeWHResourceDepleated;
        set => _ScavengeWHResourceDepleated = value;
    }
    public int DeliveryWHResourceNeed
    {
        get => _DeliveryWHResourceNeed;
        set => _DeliveryWHResourceNeed = value;
    }
    public int ScavengeResourceNeed
    {
        get => _ScavengeResourceNeed;
        set => _ScavengeResourceNeed = value;
    }
    public int WorkloadFactorTresholdMedium
    {
        get => _WorkloadFactorTresholdMedium;
        set => _WorkloadFactorTresholdMedium = value;
    }
    public int WorkloadFactorTresholdHigh
    {
        get => _WorkloadFactorTresholdHigh;
        set => _WorkloadFactorTresholdHigh = value;
    }
    public int WorkloadFactorWeightMultiplier
    {
        get => _WorkloadFactorWeightMultiplier;
        set => _WorkloadFactorWeightMultiplier = value;
    }
    /// <summary>
    /// Scaled tenfold, while the workload thresholds and multiplier above it are plain ints.
    /// </summary>
    public int WorkloadFactorCheckInterval
    {
        get => _WorkloadFactorCheckInterval < 0 ? -1 : Mathf.RoundToInt(_WorkloadFactorCheckInterval / 0.1f);
        set => _WorkloadFactorCheckInterval = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// The scavenger, porter and builder slot values are plain floats and keep their fractions.
    /// </summary>
    public float ScavengersSlots
    {
        get => _ScavengersSlots;
        set => _ScavengersSlots = value;
    }
    public float PortersSlots
    {
        get => _PortersSlots;
        set => _PortersSlots = value;
    }
    public float BuildersSlots
    {
        get => _BuildersSlots;
        set => _BuildersSlots = value;
    }
    public int CitizenPerception
    {
        get => _CitizenPerception;
        set => _CitizenPerception = value;
    }
    public int MovingBuildingPerception
    {
        get => _MovingBuildingPerception;
        set => _MovingBuildingPerception = value;
    }
    public int StartingViewRange
    {
        get => _StartingViewRange;
        set => _StartingViewRange = value;
    }
    /// <summary>
    /// Scaled tenfold. A stored 6 reads as 60.
    /// </summary>
    public int ScavengingDerelictDuration
    {
        get => _ScavengingDerelictDuration < 0 ? -1 : Mathf.RoundToInt(_ScavengingDerelictDuration / 0.1f);
        set => _ScavengingDerelictDuration = value < 0 ? -1 : value * 0.1f;
    }
    public int ExploreBase
    {
        get => _ExploreBase;
        set => _ExploreBase = value;
    }
    public int LocalStockTransferValue
    {
        get => _LocalStockTransferValue;
        set => _LocalStockTransferValue = value;
    }
    public string[] ResourceCountBracketsLabelsKeys
    {
        get => _ResourceCountBracketsLabelsKeys;
        set => _ResourceCountBracketsLabelsKeys = value;
    }
    public int[] ResourceCountBrackets
    {
        get => _ResourceCountBrackets;
        set => _ResourceCountBrackets = value;
    }
    public string[] ExpeditionRationList
    {
        get => _ExpeditionRationList;
        set => _ExpeditionRationList = value;
    }
    public string[] ExpeditionDailyActivities
    {
        get => _ExpeditionDailyActivities;
        set => _ExpeditionDailyActivities = value;
    }
    public int RationWarningAmount
    {
        get => _RationWarningAmount;
        set => _RationWarningAmount = value;
    }
    public int ExpeditionWorkerPreparationWeight
    {
        get => _ExpeditionWorkerPreparationWeight;
        set => _ExpeditionWorkerPreparationWeight = value;
    }
    public int SCResourcesLimit
    {
        get => _SCResourcesLimit;
        set => _SCResourcesLimit = value;
    }
    public int SCTravellersLimit
    {
        get => _SCTravellersLimit;
        set => _SCTravellersLimit = value;
    }
    public int SCMinimumExpeditors
    {
        get => _SCMinimumExpeditors;
        set => _SCMinimumExpeditors = value;
    }
    public int SCMinimumDays
    {
        get => _SCMinimumDays;
        set => _SCMinimumDays = value;
    }
    public int SCResourceDerelictRange
    {
        get => _SCResourceDerelictRange;
        set => _SCResourceDerelictRange = value;
    }
    public int ScavengeExploreApproachLimit
    {
        get => _ScavengeExploreApproachLimit;
        set => _ScavengeExploreApproachLimit = value;
    }
    public string UnexploredLocalizationPrefix
    {
        get => _UnexploredLocalizationPrefix;
        set => _UnexploredLocalizationPrefix = value;
    }
    public int ExplorationRange
    {
        get => _ExplorationRange;
        set => _ExplorationRange = value;
    }
    /// <summary>
    /// ExplorationActionTime and the flare-spawn and reveal times below each scale their own float.
    /// A stored 1.5 reads as 15.
    /// </summary>
    public int ExplorationActionTime
    {
        get => _ExplorationActionTime < 0 ? -1 : Mathf.RoundToInt(_ExplorationActionTime / 0.1f);
        set => _ExplorationActionTime = value < 0 ? -1 : value * 0.1f;
    }
    public int ExplorationActionFlareSpawnTime
    {
        get => _ExplorationActionFlareSpawnTime < 0 ? -1 : Mathf.RoundToInt(_ExplorationActionFlareSpawnTime / 0.1f);
        set => _ExplorationActionFlareSpawnTime = value < 0 ? -1 : value * 0.1f;
    }
    public int ExplorationActionRevealTime
    {
        get => _ExplorationActionRevealTime < 0 ? -1 : Mathf.RoundToInt(_ExplorationActionRevealTime / 0.1f);
        set => _ExplorationActionRevealTime = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// The quest check properties from here through PrologueIntroDelay all use the tenfold
    /// conversion with -1 for negatives.
    /// </summary>
    public int StandardQuestCheckTime
    {
        get => _StandardQuestCheckTime < 0 ? -1 : Mathf.RoundToInt(_StandardQuestCheckTime / 0.1f);
        set => _StandardQuestCheckTime = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// A stored 0.05 reads as RoundToInt(0.5), and a stored 0.04 reads as 0, so values under a
    /// tenth can disappear on read.
    /// </summary>
    public int FirstQuestHardCheck
    {
        get => _FirstQuestHardCheck < 0 ? -1 : Mathf.RoundToInt(_FirstQuestHardCheck / 0.1f);
        set => _FirstQuestHardCheck = value < 0 ? -1 : value * 0.1f;
    }
    public int FirstLeaderNeedsQuestCheckTime
    {
        get => _FirstLeaderNeedsQuestCheckTime < 0 ? -1 : Mathf.RoundToInt(_FirstLeaderNeedsQuestCheckTime / 0.1f);
        set => _FirstLeaderNeedsQuestCheckTime = value < 0 ? -1 : value * 0.1f;
    }
    public int FirstLeaderLawsQuestCheckTime
    {
        get => _FirstLeaderLawsQuestCheckTime < 0 ? -1 : Mathf.RoundToInt(_FirstLeaderLawsQuestCheckTime / 0.1f);
        set => _FirstLeaderLawsQuestCheckTime = value < 0 ? -1 : value * 0.1f;
    }
    public int StandardLeaderNeedsQuestCheckTime
    {
        get => _StandardLeaderNeedsQuestCheckTime < 0 ? -1 : Mathf.RoundToInt(_StandardLeaderNeedsQuestCheckTime / 0.1f);
        set => _StandardLeaderNeedsQuestCheckTime = value < 0 ? -1 : value * 0.1f;
    }
    public int StandardLeaderLawsQuestCheckTime
    {
        get => _StandardLeaderLawsQuestCheckTime < 0 ? -1 : Mathf.RoundToInt(_StandardLeaderLawsQuestCheckTime / 0.1f);
        set => _StandardLeaderLawsQuestCheckTime = value < 0 ? -1 : value * 0.1f;
    }
    public int QuestConditionsCheckTicks
    {
        get => _QuestConditionsCheckTicks < 0 ? -1 : Mathf.RoundToInt(_QuestConditionsCheckTicks / 0.1f);
        set => _QuestConditionsCheckTicks = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// PrologueIntroDelay is the last tenfold-scaled property in the class. A stored 2 reads as 20.
    /// </summary>
    public int PrologueIntroDelay
    {
        get => _PrologueIntroDelay < 0 ? -1 : Mathf.RoundToInt(_PrologueIntroDelay / 0.1f);
        set => _PrologueIntroDelay = value < 0 ? -1 : value * 0.1f;
    }
    /// <summary>
    /// The EventLagTriggeredBy string arrays are plain pass-throughs. Their entries are not parsed
    /// here.
    /// </summary>
    public string[] EventLagTriggeredByMainQuest
    {
        get => _EventLagTriggeredByMainQuest;
        set => _EventLagTriggeredByMainQuest = value;
    }
    public string[] EventLagTriggeredByMinorQuest
    {
        get => _EventLagTriggeredByMinorQuest;
        set => _EventLagTriggeredByMinorQuest = value;
    }
    public string[] EventLagTriggeredByNeedPromiseQuest
    {
        get => _EventLagTriggeredByNeedPromiseQuest;
        set => _EventLagTriggeredByNeedPromiseQuest = value;
    }
    public string[] EventLagTriggeredByLawPromiseQuest
    {
        get => _EventLagTriggeredByLawPromiseQuest;
        set => _EventLagTriggeredByLawPromiseQuest = value;
    }
    public string[] EventLagTriggeredByQuestSuccessOrFail
    {
        get => _EventLagTriggeredByQuestSuccessOrFail;
        set => _EventLagTriggeredByQuestSuccessOrFail = value;
    }
    public string[] EventLagTriggeredByStandardEvent
    {
        get => _EventLagTriggeredByStandardEvent;
        set => _EventLagTriggeredByStandardEvent = value;
    }
    public string[] EventLagTriggeredByMinorEvent
    {
        get => _EventLagTriggeredByMinorEvent;
        set => _EventLagTriggeredByMinorEvent = value;
    }
    public string[] EventLagTriggeredByExplorationEvent1stApproach
    {
        get => _EventLagTriggeredByExplorationEvent1stApproach;
        set => _EventLagTriggeredByExplorationEvent1stApproach = value;
    }
    public string[] EventLagTriggeredByExplorationEventNextApproach
    {
        get => _EventLagTriggeredByExplorationEventNextApproach;
        set => _EventLagTriggeredByExplorationEventNextApproach = value;
    }
    public string[] EventLagTriggeredByCrisis
    {
        get => _EventLagTriggeredByCrisis;
        set => _EventLagTriggeredByCrisis = value;
    }
    /// <summary>
    /// ExtraLagWhileCrisis is a plain float with no scaling.
    /// </summary>
    public float ExtraLagWhileCrisis
    {
        get => _ExtraLagWhileCrisis;
        set => _ExtraLagWhileCrisis = value;
    }
    public Vector2Int MapSquaresSize
    {
        get => _MapSquaresSize;
        set => _MapSquaresSize = value;
    }
    /// <summary>
    /// MapSquaresTypes and MapSquaresTags are independent string arrays with no length tie.
    /// </summary>
    public string[] MapSquaresTypes
    {
        get => _MapSquaresTypes;
        set => _MapSquaresTypes = value;
    }
    public string[] MapSquaresTags
    {
        get => _MapSquaresTags;
        set => _MapSquaresTags = value;
    }
    /// <summary>
    /// NotificationDisplayTime is returned as the raw float, not scaled like the timer properties
    /// above.
    /// </summary>
    public float NotificationDisplayTime
    {
        get => _NotificationDisplayTime;
        set => _NotificationDisplayTime = value;
    }
    public float RelationshipChangeNotificationTriggerValue
    {
        get => _RelationshipChangeNotificationTriggerValue;
        set => _RelationshipChangeNotificationTriggerValue = value;
    }
    /// <summary>
    /// Each MusicMoodsThresholdTuple holds an int followed by a string. The array is exposed by
    /// reference.
    /// </summary>
    public MusicMoodsThresholdTuple[] MusicMoodsThreshold
    {
        get => _MusicMoodsThreshold;
        set => _MusicMoodsThreshold = value;
    }
    public int CrisisMoodBonus
    {
        get => _CrisisMoodBonus;
        set => _CrisisMoodBonus = value;
    }
    /// <summary>
    /// AutoSaveSlots, AutoSaveFrequency and AutoSaveCooldown are plain ints. No minimum is enforced
    /// here, so zero or negative values pass through.
    /// </summary>
    public int AutoSaveSlots
    {
        get => _AutoSaveSlots;
        set => _AutoSaveSlots = value;
    }
    public int AutoSaveFrequency
    {
        get => _AutoSaveFrequency;
        set => _AutoSaveFrequency = value;
    }
    public int AutoSaveCooldown
    {
        get => _AutoSaveCooldown;
        set => _AutoSaveCooldown = value;
    }
    public int AverageBalanceCyclesCount
    {
        get => _AverageBalanceCyclesCount;
        set => _AverageBalanceCyclesCount = value;
    }
    public int MinBalanceValue
    {
        get => _MinBalanceValue;
        set => _MinBalanceValue = value;
    }
    public int[] MinimumCitizensForNewTribeBrackets
    {
        get => _MinimumCitizensForNewTribeBrackets;
        set => _MinimumCitizensForNewTribeBrackets = value;
    }
    public int[] MaximumPrefferedTribeTierForBracket
    {
        get => _MaximumPrefferedTribeTierForBracket;
        set => _MaximumPrefferedTribeTierForBracket = value;
    }
    public int[] CommunityCitizensBrackets
    {
        get => _CommunityCitizensBrackets;
        set => _CommunityCitizensBrackets = value;
    }
    public int[] EncounterCitizensPerCommunityBracket
    {
        get => _EncounterCitizensPerCommunityBracket;
        set => _EncounterCitizensPerCommunityBracket = value;
    }
    public float[] MaximumPercentageEncounterCitizensDeviation
    {
        get => _MaximumPercentageEncounterCitizensDeviation;
        set => _MaximumPercentageEncounterCitizensDeviation = value;
    }
    public float PercentageOfPlayerAssignedMigrantsVsAutoassign
    {
        get => _PercentageOfPlayerAssignedMigrantsVsAutoassign;
        set => _PercentageOfPlayerAssignedMigrantsVsAutoassign = value;
    }
    /// <summary>
    /// The DifficultyLvl multiplier arrays are returned as stored. Indexing by a level past their
    /// Length would throw, so callers have to bound the index.
    /// </summary>
    public float[] OnMapResourcesDifficultyLvlMultiplicatorBrackets
    {
        get => _OnMapResourcesDifficultyLvlMultiplicatorBrackets;
        set => _OnMapResourcesDifficultyLvlMultiplicatorBrackets = value;
    }
    public float[] StartingResourcesDifficultyLvlMultiplicatorBrackets
    {
        get => _StartingResourcesDifficultyLvlMultiplicatorBrackets;
        set => _StartingResourcesDifficultyLvlMultiplicatorBrackets = value;
    }
    public float[] InfluenceGrowthRateDifficultyLvlMultiplicatorBrackets
    {
        get => _InfluenceGrowthRateDifficultyLvlMultiplicatorBrackets;
        set => _InfluenceGrowthRateDifficultyLvlMultiplicatorBrackets = value;
    }
    public float[] EffectCityAddInfluencePositiveDifficultyLvlMultiplicatorBrackets
    {
        get => _EffectCityAddInfluencePositiveDifficultyLvlMultiplicatorBrackets;
        set => _EffectCityAddInfluencePositiveDifficultyLvlMultiplicatorBrackets = value;
    }
    public float[] EffectCityAddInfluenceNegativeDifficultyLvlMultiplicatorBrackets
    {
        get => _EffectCityAddInfluenceNegativeDifficultyLvlMultiplicatorBrackets;
        set => _EffectCityAddInfluenceNegativeDifficultyLvlMultiplicatorBrackets = value;
    }
    public float[] UnrestDifficultyLvlMultiplicatorBrackets
    {
        get => _UnrestDifficultyLvlMultiplicatorBrackets;
        set => _UnrestDifficultyLvlMultiplicatorBrackets = value;
    }
    public float[] ProductionRateDifficultyLvlMultiplicatorBrackets
    {
        get => _ProductionRateDifficultyLvlMultiplicatorBrackets;
        set => _ProductionRateDifficultyLvlMultiplicatorBrackets = value;
    }
    /// <summary>
    /// The settings value arrays are plain lookups exposed by reference. Changing an element
    /// changes the stored defaults.
    /// </summary>
    public float[] TerrainPixelErrorSettingsValues
    {
        get => _TerrainPixelErrorSettingsValues;
        set => _TerrainPixelErrorSettingsValues = value;
    }
    public int[] FogOfWarSamplesSettingsValues
    {
        get => _FogOfWarSamplesSettingsValues;
        set => _FogOfWarSamplesSettingsValues = value;
    }
    public int[] MainLightShadowResolutionSettingsValues
    {
        get => _MainLightShadowResolutionSettingsValues;
        set => _MainLightShadowResolutionSettingsValues = value;
    }
    public int[] TextureQualitySettingsValues
    {
        get => _TextureQualitySettingsValues;
        set => _TextureQualitySettingsValues = value;
    }
    public float[] CameraSpeedSettingValues
    {
        get => _CameraSpeedSettingValues;
        set => _CameraSpeedSettingValues = value;
    }
    public float[] ZoomSpeedSettingValues
    {
        get => _ZoomSpeedSettingValues;
        set => _ZoomSpeedSettingValues = value;
    }
    public float[] MouseSensitivitySettingValues
    {
        get => _MouseSensitivitySettingValues;
        set => _MouseSensitivitySettingValues = value;
    }
    /// <summary>
    /// A row pairing a public string with a serialized float. The float is exposed only through the
    /// same tenfold-scaled int as the outer class's timer properties.
    /// </summary>
    [Serializable]
    public class PhasesTuple : BaseTupleClass
    {
        public string Item1;
        /// <summary>
        /// _Item2 is protected and serialized, so Unity and any subclasses see the raw float while
        /// outside code sees only the scaled Item2.
        /// </summary>
        [SerializeField]
        protected float _Item2;
        /// <summary>
        /// A stored _Item2 of 2.5 reads as 25, and any negative stored value reads as -1.
        /// </summary>
        public int Item2
        {
            get => _Item2 < 0 ? -1 : Mathf.RoundToInt(_Item2 / 0.1f);
            // Setting 25 stores about 2.5. Any negative input stores -1.
            set => _Item2 = value < 0 ? -1 : value * 0.1f;
        }
    
        /// <summary>
        /// Leaves Item1 null and _Item2 at 0, which reads as Item2 = 0.
        /// </summary>
        public PhasesTuple() {}
        /// <summary>
        /// Reads only values[0] and values[1]. A shorter array throws IndexOutOfRangeException, a
        /// null array throws NullReferenceException, and extra items are ignored.
        /// </summary>
        public PhasesTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            // The converted float goes straight into _Item2 without scaling. If ConvertToType
            // yields 1.5, Item2 later reads as 15, while assigning Item2 = 15 would store the same
            // 1.5.
            _Item2 = ConvertToType<float>(values[1]);
        }
    }
    /// <summary>
    /// A plain int and float pair with no scaling, so Item2 keeps its fractional value as
    /// converted.
    /// </summary>
    [Serializable]
    public class DiseaseRecoveryChanceTuple : BaseTupleClass
    {
        public int Item1;
        public float Item2;
    
        public DiseaseRecoveryChanceTuple() {}
        /// <summary>
        /// Needs at least two items, in order int then float. A shorter or null array throws before
        /// any field is set.
        /// </summary>
        public DiseaseRecoveryChanceTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<float>(values[1]);
        }
    }
    /// <summary>
    /// A string and int pair. Both public fields are serialized directly, with no property in
    /// between.
    /// </summary>
    [Serializable]
    public class ExtendedShiftNeedTuple : BaseTupleClass
    {
        public string Item1;
        public int Item2;
    
        public ExtendedShiftNeedTuple() {}
        /// <summary>
        /// values[0] becomes the string and values[1] the int. The column order has to match,
        /// because nothing checks it.
        /// </summary>
        public ExtendedShiftNeedTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<int>(values[1]);
        }
    }
    /// <summary>
    /// Holds three values: two strings and an int.
    /// </summary>
    [Serializable]
    public class DeathUnrestStatusesTuple : BaseTupleClass
    {
        public string Item1;
        public string Item2;
        public int Item3;
    
        public DeathUnrestStatusesTuple() {}
        /// <summary>
        /// Needs at least three items. values[2] is converted to the int, and a two-item array
        /// throws IndexOutOfRangeException.
        /// </summary>
        public DeathUnrestStatusesTuple(string[] values)
        {
            Item1 = ConvertToType<string>(values[0]);
            Item2 = ConvertToType<string>(values[1]);
            Item3 = ConvertToType<int>(values[2]);
        }
    }
    /// <summary>
    /// Holds an int first and a string second, the reverse of ExtendedShiftNeedTuple.
    /// </summary>
    [Serializable]
    public class MusicMoodsThresholdTuple : BaseTupleClass
    {
        public int Item1;
        public string Item2;
    
        public MusicMoodsThresholdTuple() {}
        /// <summary>
        /// values[0] must convert to an int and values[1] to a string. Swapping the columns would
        /// hand a string to the int conversion.
        /// </summary>
        public MusicMoodsThresholdTuple(string[] values)
        {
            Item1 = ConvertToType<int>(values[0]);
            Item2 = ConvertToType<string>(values[1]);
        }
    }
}
