/*
 * Holds the game's tuning defaults as a Unity asset and exposes them to the rest of the game. The
 * active values are one row (Defaults) picked by DefaultsId from a sheet, and a mod sheet, when
 * set, replaces the regular one. RefreshDefaultsTuple swaps the row, then parses its strings into
 * derived data: comma-split brackets, immigrant group weights, per-difficulty disease tables and
 * the night-shift percentage. Most properties just forward fields of that row.
 * Difficulty-dependent getters pick an element from a bracket array using the difficulty level
 * from the injected ScenarioManager. Through IModableManager, RefreshAssetSet loads mod data and
 * UnloadMode drops it, and both rebuild everything.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using Zenject;
using IXRANEX;
using PC.Defaults;
using PC.Scenarios;
using PC.UI;

namespace PC
{

    [CreateAssetMenu(fileName = "PCDefaults", menuName = "PC/Defaults")]
    public class PCDefaults : VMScriptableObject, IModableManager
    {
        /// <summary>
        /// Lazily filled by Instance; stays null until a loaded PCDefaults asset is found.
        /// </summary>
        static PCDefaults _Instance;
        public static readonly float[] WeatherQuality = new float[] { 0, .5f, .7f, 1 };
        public static PCDefaults Instance
        {
            get
            {
                // Unity's bool operator makes this true both for null and for a destroyed object.
                // If no instance is loaded, FirstOrDefault gives null and the search runs again on
                // the next call.
                if (!_Instance)
                    _Instance = Resources.FindObjectsOfTypeAll<PCDefaults>().FirstOrDefault();

                return _Instance;
            }
        }

        /// <summary>
        /// Injected by Zenject. CurrentDifficultyLevel, IsPrologue and every difficulty-bracket
        /// method read it, so they can only be used after injection.
        /// </summary>
        [Inject] PCScenarioManager ScenarioManager;
        
        [SerializeField] PCDefaultsAssetSet DefaultsAssetSet;
        /// <summary>
        /// When DefaultsSet_mods is non-null it takes precedence over DefaultsSet_regular (see
        /// DefaultsSheetData).
        /// </summary>
        [SerializeField] PCDataDefaultsSheet DefaultsSet_regular, DefaultsSet_mods;

        /// <summary>
        /// Active defaults row; replaced only by RefreshDefaultsTuple when a row with DefaultsId
        /// exists.
        /// </summary>
        [SerializeField] PCDataDefaultsTuple Defaults;


        /// <summary>
        /// ID of the row that RefreshDefaultsTuple looks up in the active sheet.
        /// </summary>
        [SerializeField] string DefaultsId;

        public DifficultyLevel CurrentDifficultyLevel => ScenarioManager.GetState().DifficultyLevel;
        /// <summary>
        /// True only when a scenario is set (Unity object truthiness) and that scenario has
        /// AvailableForShowProgression.
        /// </summary>
        public bool IsPrologue => ScenarioManager.GetState().ScenarioToRun && ScenarioManager.GetState().ScenarioToRun.AvailableForShowProgression;

		public PCDataImmigrationSheet ImmigrantsWaves;
		public PCDataImmigrationResourcesSheet ImmigrantsResources;

        public PCUICitizenNeedsVisualDefinition NeedsVisualDefinition;
        public PCUIPriorityVisualDefinition PriorityVisualDefinition;
        public PCUICommonVisualDefinition CommonVisualDefinition;
        public PCUICitizenTribesVisualDefinition TribesVisualDefinition;
        public PCUIBlurVisualDefinition BlurVisualDefinition;
        public PCUINoNameCitizensVisualDefinition NoNameCitizensVisualDefinition;

        [field: SerializeField]
        public List<ImmigrantsProbability> ImmigrantsGroupsProbability { get; private set; }

        public Dictionary<int, string> DemandLevelThresholds = new Dictionary<int, string>();


        /// <summary>
        /// Built by CreateImmigrantsProbablities from one "min,max:w0,w1,..." string per entry.
        /// </summary>
        [Serializable, JsonIgnoreSerialization]
        public class ImmigrantsProbability
        {
            public Vector2Int ComfortRange;
            /// <summary>
            /// Keys are the group enum cast from the column position of each weight.
            /// </summary>
            public Dictionary<PCDataDefaultsTuple.EImmigrantsGroup, int> Probabilities = new Dictionary<PCDataDefaultsTuple.EImmigrantsGroup, int>();
        }

        [field: SerializeField]
        public Dictionary<string, DiseaseStrengthData> _DiseaseDataByStrengthIdLvl0 { get; private set; }
        [field: SerializeField]
        public Dictionary<string, DiseaseStrengthData> _DiseaseDataByStrengthIdLvl1 { get; private set; }
        [field: SerializeField]
        public Dictionary<string, DiseaseStrengthData> _DiseaseDataByStrengthIdLvl2 { get; private set; }
        [field: SerializeField]
        public Dictionary<string, DiseaseStrengthData> _DiseaseDataByStrengthIdLvl3 { get; private set; }

        [Serializable, JsonIgnoreSerialization]
        public class DiseaseStrengthData
        {
            public string Id;
            public string LocKey;
            public float SpreadingChanceModifier = 1f; //For example. 1.05f * 100 = 105% chance to spread disease.
            [SerializeField] public List<Tuple<int, float>> RecoveryChance; //Timeout, "Tuple.Item2% chance", 300, 50 - after 300 ticks 50% chance to recover
            /// <summary>
            /// Parsed from the third colon-separated field of the source string.
            /// </summary>
            public int Timeout;
        }

        /// <summary>
        /// The diseases-intensity level minus one selects the table, so level 1 gives Lvl0 and
        /// level 4 gives Lvl3. A null difficulty falls back to Lvl1 silently, and any other result
        /// falls back to Lvl1 with an error logged.
        /// </summary>
        public Dictionary<string, DiseaseStrengthData> DiseaseDataByStrengthId()
        {
            if (CurrentDifficultyLevel == null)
                return _DiseaseDataByStrengthIdLvl1;

            switch (CurrentDifficultyLevel.DifficultyLevelForCategory(DifficultyLevel.CategoryType.DiseasesIntensity) - 1)
            {
                case 0:
                    return _DiseaseDataByStrengthIdLvl0;
                case 1:
                    return _DiseaseDataByStrengthIdLvl1;
                case 2:
                    return _DiseaseDataByStrengthIdLvl2;
                case 3:
                    return _DiseaseDataByStrengthIdLvl3;
                default:
                    Debug.LogError($"unrecognised case");
                    return _DiseaseDataByStrengthIdLvl1;
            }
        }
       
        /// <summary>
        /// Alias of the active row Defaults.
        /// </summary>
        [SerializeField]
        public PCDataDefaultsTuple Data => Defaults;
        /// <summary>
        /// Mod sheet first, regular sheet otherwise; read by RefreshDefaultsTuple.
        /// </summary>
        public PCDataDefaultsSheet DefaultsSheetData 
            => DefaultsSet_mods == null ? DefaultsSet_regular : DefaultsSet_mods;

        // Common
        [field: SerializeField]
        public List<string[]> BlockActivityStatusEffectBrackets { get; private set; } = new List<string[]>();

        /// <summary>
        /// Derived from the phase lengths in RefreshDefaultsTuple; it is not read from the row
        /// directly.
        /// </summary>
        [field: SerializeField]
        public int NightShiftPercentOfWorkshift { get; private set; }

        public float TribePartToBeMadeSick => Defaults.TribePartToBeMadeSick;
        public int[] TribePartProbabilitiesToBeMadeSick => Defaults.TribePartProbabilitiesToBeMadeSick;

        public float TribePartTicksToBeMadeSick => Defaults.TribePartTicksToBeMadeSick;

        public int MinimumCitizensPercentToShowStatusBanner => Defaults.MinimumCitizensPercentToShowStatusBanner;

        public int[] MinimumCitizensForNewTribeBrackets => Defaults.MinimumCitizensForNewTribeBrackets;
        public int[] MaximumPrefferedTribeTierForBracket => Defaults.MaximumPrefferedTribeTierForBracket;
        public int[] CommunityCitizensBrackets => Defaults.CommunityCitizensBrackets;
        public int[] EncounterCitizensPerCommunityBracket => Defaults.EncounterCitizensPerCommunityBracket;
        public float[] MaximumPercentageEncounterCitizensDeviation => Defaults.MaximumPercentageEncounterCitizensDeviation;
        public float PercentageOfPlayerAssignedMigrantsVsAutoassign => Defaults.PercentageOfPlayerAssignedMigrantsVsAutoassign;

        // Citizens

        public float BaseTickFrequency => Defaults.BaseTickFrequency;
        public int ProductivityPerCitizen => Defaults.ProductivityPerCitizen;
        public int BaseTicksPerProductionTick => Defaults.BaseTicksPerProductionTick;
        public int BaseTicksPerLogisticTick => Defaults.BaseTicksPerLogisticTick;
        public int LogisticPointsPerLogisticTick => Defaults.LogisticPointsPerLogisticTick;
        public int LogisticPointPerBasicTile => Defaults.LogisticPointPerBasicTile;
        public int LogisticPointPerBuildingTile => Defaults.LogisticPointPerBuildingTile;
        public int MortalityNotificationThreshold => Defaults.MortalityNotificationThreshold;
        public int MortalityNotificationLifeTicks => Defaults.MortalityNotificationLifeTicks;
        public int DeadCitizenStatusInBuildingLifeTicks => Defaults.DeadCitizenStatusInBuildingLifeTicks;
        /// <summary>
        /// The Statuses* names forward the row's Needs* fields.
        /// </summary>
        public int StatusesFilterSamplingFrequencyTicks => Defaults.NeedsFilterSamplingFrequencyTicks;
        public int StatusesFilterHistoryMaxSamples => Defaults.NeedsFilterHistoryMaxSamples;

        // Buildings

        public Vector2Int[] AvarageRelationProductivityModifiers => Defaults.AvarageRelationProductivityModifiers;
        public float ActivitySupplyCapacityPerResourceMultiply => Defaults.ActivitySupplyCapacityPerResourceMultiply;
        public float ActivityHeapCapacityPerResourceMultiply => Defaults.ActivityHeapCapacityPerResourceMultiply;

        // Events
        public int BaseTicksPerMilestone => Defaults.BaseTicksPerMilestone;

        //Outcomes
        public int BaseTicksPerCycle => Defaults.BaseTicksPerCycle;

        // Construction
        public int RoadTilesPerPrice => Defaults.RoadTilesPerPrice;

        // Workforce
        public int WorkforcePrioritiesCount => Defaults.WorkforcePrioritiesCount;
        public float[] WorkforcePrioritiesLimits => Defaults.WorkforcePrioritiesLimits;

        /// <summary>
        /// Deconstruction* properties forward the row's Dismantle* fields.
        /// </summary>
        public float DeconstructionMaterialsToProductsFactor => Defaults.DismantleFactor;
        public float UpgradeMaterialsToProductsFactor => Defaults.UpgradeFactor;
        public float DeconstructionProductionPointsFactor => Defaults.DismantlePPFactor;

        // Diet
        public int ShackConstructionRadius => Defaults.ShackConstructionRadius;
        public int ProductionPointsPerProductionTickInResourceFueledService => Defaults.ProductionPointsPerProductionTickInResourceFueledService;

        // Mass Gathering Tool
        public int LockUsedFulfillmentTime => Defaults.LockUsedFulfillmentTime;
        public Vector2Int SignalDetection => Defaults.SignalDetection;
        public Vector2Int SurvivorMarchTimer => Defaults.SurvivorMarchTimer;

        public Vector2Int[] ImmigrantsGroupsSizes => Defaults.ImmigrantsGroupsSizes;
        public int ImmigrantsDeclinePenalty => Defaults.ImmigrantsDeclinePenalty;

		public int MassGatheringMaxCountOfSelectedGridCells => Defaults.MassGatheringMaxCountOfSelectedGridCells;

        public int[] BaseLogisticPriorityPoints => Defaults.BaseLogisticPriorityPoints;
        public int LogisticPriorityPointsPerWaiting => Defaults.LogisticPriorityPointsPerWaiting;
        public int MaximumAdditionalLogisticPriorityPoints => Defaults.MaximumAdditionalLogisticPriorityPoints;

        // City Billboard
        public int BillboardsClusterSize => Defaults.BillboardsClusterSize;

        // Progression
        public string TechTreeCurrencyID => Defaults.TechTreeCurrency;
        public string[] TechTreeAdvancementNodeThresholds => Defaults.TechTreeAdvancementNodeThresholds;

        // Crime
        public float[] CrimeBrackets => Defaults.CrimeBrackets;
        public float[] CrimeThefts => Defaults.CrimeThefts;
        public float[] CrimeMurders => Defaults.CrimeMurders;
        public int CrimeLogInformationTime => Defaults.CrimeLogInformationTime;

        // No Name Citizens
        public Vector2Int MapSquaresSize => Defaults.MapSquaresSize;
        public string[] MapSquaresTags => Defaults.MapSquaresTags;
        public string[] MapSquaresTypes => Defaults.MapSquaresTypes;

        // Resource balancing
        public int AverageBalanceCyclesCount => Defaults.AverageBalanceCyclesCount;
        public int MinBalanceValue => Defaults.MinBalanceValue;

        // Comments
        public int MinTicksIntervalComments => Defaults.MinTicksIntervalComments;
        public int MaxTicksIntervalComments => Defaults.MaxTicksIntervalComments;
        public int MinSecondsBetweenComments => Defaults.MinSecondsBetweenComments;
        public float SecondsPerCommentSnippet => Defaults.SecondsPerCommentSnippet;

        // Tribes
        public float ProductionToExperienceRatio => Defaults.ProductionToExperienceRatio;
        public int[] ExperienceThresholds => Defaults.ExperienceThresholds;
        public int MaxTribeLevel => Defaults.MaxTribeLevel;
        public int MaxTribesInCommunity => Defaults.MaxTribesInCommunity;
        public float PredefineVsPresetWhenTribeArriveChance => Defaults.PredefineVsPresetWhenTribeArriveChance;
        public float[] EmergeTribePopulationBrackets => Defaults.EmergeTribePopulationBrackets;

        // InfluenceGrowthRatePerCitizen = InfluenceGrowthRatePerCitizen * DifficultyLvlMultiplicatorBrackets

        public float InfluenceGrowthRatePerCitizen => Defaults.InfluenceGrowthRatePerCitizen * InfluenceGrowthRateMultiplicator();
        public float MaxInfluenceGrowthLeisureThreshold => Defaults.MaxInfluenceGrowthLeisureThreshold;

        /// <summary>
        /// Prologue scenarios use the configured delay; every other case uses a fixed 10 ticks.
        /// </summary>
        public int IntroDelayTicks()
        {
            if (IsPrologue)
                return Defaults.PrologueIntroDelay;
            else 
                return 10;
        }
        /// <summary>
        /// Adds the hard-check offset to the intro delay, e.g. outside a prologue with
        /// FirstQuestHardCheck 200 it gives 10 + 200 = 210.
        /// </summary>
        public int FirstQuestHardCheckTicks()
        {
            return IntroDelayTicks() + Defaults.FirstQuestHardCheck;
        }

        /// <summary>
        /// Like the other bracket methods, this selects one element of the configured array
        /// according to the current difficulty's level for the named category. Unlike
        /// DiseaseDataByStrengthId it has no null fallback, so a difficulty level must be set.
        /// </summary>
        public float DiseaseRecoveryChanceMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.DiseasesIntensity, Defaults.DiseaseRecoveryChanceDifficultyLvlMultiplicatorBrackets);
        }

        /// <summary>
        /// The bracket array comes from the caller rather than from the defaults row, and it is
        /// indexed by the amount-of-resources category.
        /// </summary>
        public int FunctionProductionPoints(int[] functionProductionPoints)
        {            
             return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.AmountOfResources, functionProductionPoints);
        }

        public float DiseaseBalancingModifier()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.DiseasesIntensity, Defaults.DiseaseBalancingModifierDifficultyLvlBrackets);
        }

        public float OnMapResourcesMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.AmountOfResources, Defaults.OnMapResourcesDifficultyLvlMultiplicatorBrackets);

        }

        public float StartingResourcesMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.AmountOfResources, Defaults.StartingResourcesDifficultyLvlMultiplicatorBrackets);
           
        }

        public float InfluenceGrowthRateMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.SocialMoods, Defaults.InfluenceGrowthRateDifficultyLvlMultiplicatorBrackets);
        }

        /// <summary>
        /// Zero and negative amounts use the negative multiplier, positive ones the positive
        /// multiplier. Convert.ToInt32 rounds to nearest with ties to even: 5 × 1.5 = 7.5 gives 8,
        /// and -3 × 1.5 = -4.5 gives -4.
        /// </summary>
        public int RecalculateInfluenceLossByDifLvl(int influenceToAdd)
        {
            if (influenceToAdd <= 0)
                return Convert.ToInt32(influenceToAdd * EffectCityAddInfluenceNegativeMultiplicator());
            return Convert.ToInt32(influenceToAdd * EffectCityAddInfluencePositiveMultiplicator());
        }

        private float EffectCityAddInfluencePositiveMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.SocialMoods, Defaults.EffectCityAddInfluencePositiveDifficultyLvlMultiplicatorBrackets);
        }

        private float EffectCityAddInfluenceNegativeMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.SocialMoods, Defaults.EffectCityAddInfluenceNegativeDifficultyLvlMultiplicatorBrackets);
        }

        public float DifficultyLevelUnrestMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.SocialMoods, Defaults.UnrestDifficultyLvlMultiplicatorBrackets);
        }

        public float ProductionRateMultiplicator()
        {
            return CurrentDifficultyLevel.SelectBracketValueForCategory(DifficultyLevel.CategoryType.GoodsConsumption, Defaults.ProductionRateDifficultyLvlMultiplicatorBrackets);
        }



        /// <summary>
        /// Replaces the list on every call. For example "0,20:50,30,20" gives ComfortRange (0,20)
        /// and weights 50, 30 and 20 for groups 0 to 2. A string without ':' or with a non-integer
        /// part throws.
        /// </summary>
        void CreateImmigrantsProbablities()
		{
            ImmigrantsGroupsProbability = new List<ImmigrantsProbability>();

            foreach (var probabilityValue in Defaults.ImmigrantsGroupsProbability)
			{
                ImmigrantsProbability peopleGroupProbability = new ImmigrantsProbability();
                var splited = probabilityValue.Split(':');
                var groupPart = splited[0].Split(',');
                var probabilityPart = splited[1].Split(',');
                peopleGroupProbability.ComfortRange = new Vector2Int(int.Parse(groupPart[0]), int.Parse(groupPart[1]));
                for (int i = 0; i < probabilityPart.Length; i++)
                {
                    // Enum to int convertion need: (PCDataDefaultsTuple.EImmigrantsGroup)i
                    peopleGroupProbability.Probabilities[(PCDataDefaultsTuple.EImmigrantsGroup)i] = int.Parse(probabilityPart[i]);
                }
                ImmigrantsGroupsProbability.Add(peopleGroupProbability);
            }
		}

        void CreateDiseaseStrengthDatas()
        {
            _DiseaseDataByStrengthIdLvl0 = CreateDiseaseStrengthDatasForArray(Defaults.DiseaseStrengthDatasLvl0);
            _DiseaseDataByStrengthIdLvl1 = CreateDiseaseStrengthDatasForArray(Defaults.DiseaseStrengthDatasLvl1);
            _DiseaseDataByStrengthIdLvl2 = CreateDiseaseStrengthDatasForArray(Defaults.DiseaseStrengthDatasLvl2);
            _DiseaseDataByStrengthIdLvl3 = CreateDiseaseStrengthDatasForArray(Defaults.DiseaseStrengthDatasLvl3);
        }

        /// <summary>
        /// Each string has the form "Id,LocKey,Spread:t0,c0,t1,c1,...:Timeout". For example
        /// "weak,loc_weak,1.054:300,50,600,80:900" gives spread 1.05, recovery pairs (300,50) and
        /// (600,80), and timeout 900.
        /// </summary>
        Dictionary<string, DiseaseStrengthData> CreateDiseaseStrengthDatasForArray(string[] dataArray)
        {
            // Parses with the invariant culture, so '.' is always the decimal separator, then
            // rounds to two decimals: "1.054" becomes 1.05.
            float ParseAndRoundToFloat(string stringValue) =>
                (float)Math.Round(float.Parse(stringValue, CultureInfo.InvariantCulture.NumberFormat) * 100) / 100;

            var dictionary = new Dictionary<string, DiseaseStrengthData>();
            foreach (var data in dataArray)
            {
                var split = data.Split(':');
                var splitHeader = split[0].Split(',');
                var splitData = split[1].Split(',');

                DiseaseStrengthData diseaseData = new DiseaseStrengthData();
                diseaseData.Id = splitHeader[0];
                diseaseData.LocKey = splitHeader[1];
                diseaseData.SpreadingChanceModifier = ParseAndRoundToFloat(splitHeader[2]);

                diseaseData.RecoveryChance = new List<Tuple<int, float>>();
                diseaseData.Timeout = int.Parse(split[2]);

                // Reads values in (ticks, chance) pairs; with an odd count the last value is
                // skipped, e.g. for 5 values i takes 0 and 2 and index 4 is ignored.
                for (var i = 0; i <= splitData.Length - 2; i += 2)
                {
                    diseaseData.RecoveryChance.Add(new Tuple<int, float>(int.Parse(splitData[i]), ParseAndRoundToFloat(splitData[i + 1])));
                }

                // Dictionary.Add throws on a duplicate Id within one array.
                dictionary.Add(diseaseData.Id, diseaseData);
            }
            
            return dictionary;
        }

        [SerializeField]
        [JsonIgnore]
        public List<Sprite> CurrentRelationsSprites = new List<Sprite>();
        [SerializeField]
        [JsonIgnore]
        public List<Sprite> CurrentCrimeSprites = new List<Sprite>();        

        /// <summary>
        /// Returns the modifier at the index of the first bracket that value does not exceed, e.g.
        /// brackets [10,20,30] and value 15 give modifiers[1]. A value above every bracket, a null
        /// modifiers array or any other modifier type gives 0. The modifiers array must be at least
        /// as long as the part of the bracket list that gets walked.
        /// </summary>
        public float GetRelationChangeTraitModifier(float value, Traits.ECitizenTribeModifiers relationModifierType, float[] modifiers)
        {
            if (modifiers == null)
                return 0f;

            if (relationModifierType != Traits.ECitizenTribeModifiers.TribeRelationChange && relationModifierType != Traits.ECitizenTribeModifiers.TribeRelationChangeByBrackets)
            {
                return 0f;
            }

            int[] valuesBracket = (relationModifierType == Traits.ECitizenTribeModifiers.TribeRelationChange) ?
                Data.ModifyRelationChangeTraitBrackets : Data.ModifyRelationLevelTraitBrackets;

            int i = 0;
            foreach (var bracket in valuesBracket)
            {
                if (value <= bracket)
                    return modifiers[i];
                ++i;
            }
            return 0f;
        }

        /// <summary>
        /// The camera and zoom setting arrays hold the minimum at index 0 and the maximum at index
        /// 1.
        /// </summary>
        public float MinCameraSpeedSettingValue() => Defaults.CameraSpeedSettingValues[0];
        public float MaxCameraSpeedSettingValue() => Defaults.CameraSpeedSettingValues[1];

        public float MinZoomSpeedSettingValue() => Defaults.ZoomSpeedSettingValues[0];
        public float MaxZoomSpeedSettingValue() => Defaults.ZoomSpeedSettingValues[1];

		/// <summary>
		/// If no row matches, an error is logged and the previous Defaults stay in use. The derived
		/// data below is rebuilt either way, and it must come after Defaults is assigned because
		/// every builder reads it.
		/// </summary>
		void RefreshDefaultsTuple()
		{
            var newDefaults = DefaultsSheetData.dataArray.FirstOrDefault(data => data.ID == DefaultsId);
            if (newDefaults != null)
            {
                Defaults = newDefaults;
                LoadDefaultValues();
                Debug.Log("PCDefaults.RefreshDefaults: Refresh successful!!!");
            }
            else
            {
                Debug.LogErrorFormat("PCDefaults:RefreshDefaults: default with id[{0}] not found", DefaultsId);
            }

			CreateImmigrantsProbablities();
            CreateDiseaseStrengthDatas();
            NightShiftPercentOfWorkshift = GetNightShiftPercentOfWorkshift();
        }

        int GetNightShiftPercentOfWorkshift()
        {
            // Phases pairs a phase name with a length. First throws if "Phase_Rest" or
            // "Phase_Work" is missing. Example: rest 2 × EmergencyShiftTicks 30 = 60 over work 240
            // gives 25; the float cast avoids integer division and the int cast truncates.
            var nightShiftTicks = Data.Phases.First(p => p.Item1 == "Phase_Rest").Item2 * Data.EmergencyShiftTicks;
            var workphaseTicks = Data.Phases.First(p => p.Item1 == "Phase_Work").Item2;
            return (int)((float)nightShiftTicks / workphaseTicks * 100);
        }

        void LoadDefaultValues()
		{
            // Clearing first stops repeated refreshes from piling up entries.
            BlockActivityStatusEffectBrackets.Clear();
            foreach (var value in Data.BlockActivityStatusEffectBrackets)
            {
                BlockActivityStatusEffectBrackets.Add(value.Split(','));
            }
        }

        /// <summary>
        /// With the mod sheet removed, DefaultsSheetData falls back to the regular sheet before the
        /// row and derived data are rebuilt.
        /// </summary>
        public void UnloadMode()
        {
            DefaultsSet_mods = null;
            RefreshDefaultsTuple();
        }

        //-------------------------
        // >v IModableManager
        //-------------------------
        public VMAbstractAssetSet GetAssetSet(string assetName)
        {
            // The name is ignored; this manager has a single asset set.
            return DefaultsAssetSet;
        }

        public List<VMAbstractAssetSet> GetAssetSets()
        {
            List<VMAbstractAssetSet> list = new List<VMAbstractAssetSet>();
            list.Add(DefaultsAssetSet);
            return list;
        }

        // (string, bool) - bool - additive, false is override
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            // Acts only when the list names this set's worksheet and RefreshDataSetWithAssets
            // reports success. Only the file name in each tuple is compared. It then installs the
            // set's data as the mod sheet and rebuilds.
            if (DefaultsAssetSet)
            {
                if (fileNamesWithIsAdditive.Find((Tuple<string, bool> tuple) => tuple.Item1 == DefaultsAssetSet.GetWorksheetName()) != null &&
                    DefaultsAssetSet.RefreshDataSetWithAssets(null, DefaultsSet_regular.DataArray.FirstOrDefault(), false))
                {
                    DefaultsSet_mods = DefaultsAssetSet.Data;
                    RefreshDefaultsTuple();

                    Debug.Log("Defaults: Refresh successful!!!");
                }
            }
            else
                Debug.LogError("Defaults: LawAssetSet is null");

            Debug.Log("Defaults: RefreshAssetSet");

        }
        //-------------------------
        // ^v IModableManager
        //-------------------------

    }
}
