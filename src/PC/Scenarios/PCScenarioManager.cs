/*
 * Decides whether a scenario runs and sets up its runtime state. SetScenario records the id, then
 * Initialize stores the build revision and difficulty level in RuntimeState and reports the choice
 * to telemetry. If a scenario was set and found, Initialize also creates its PCScenario, applies
 * any preset difficulty and scales its starting resources. ExecuteEffects later runs the
 * scenario's effects for the given tribes, and RefreshAssetSet reloads the scenario assets and
 * reparses their effects.
 */
using PC.Citizens;
using PC.Effects;
using PC.Laws;
using PC.Quests;
using Sirenix.OdinInspector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IXRANEX;
using IXRANEX.BuildData;
using Zenject;

namespace PC.Scenarios
{
    [CreateAssetMenu(fileName = "PCScenarioManager", menuName = "PC/Scenarios/PCScenarioManager")]
    public class PCScenarioManager : PCManagerWithState<PCScenarioManagerState>, IModableManager
    {
        #region Static 
        static PCScenarioAssetSet _staticScenarioAssetSet;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads. It clears static state and the
        /// previous instance's RunScenario flag, so an earlier scenario choice is not carried into
        /// a new play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] 
        static void ResetStaticFieldsOnGameStart()
        {
            _staticScenarioAssetSet = null;

            PCScenarioManager manager = _Instance as PCScenarioManager;
            if (manager != null)
            {
                manager.ResetFields();
                _Instance = null;
            }
        }
        #endregion
        
        [Inject]
        private PCDefaults Defaults;

        [SerializeField]
        VMBuildData BuildData;

        [Inject]
        PCTelemetryManager TelemetryManager;

        [Inject]
        IGameManager GameManager;
        
        public string ForcedScenarioIdToRun = "";
        public VMAbstractAssetSet AssetSet { get { return ScenarioAssetSet; } }
        public PCScenarioAssetSet ScenarioSet { get { return ScenarioAssetSet; } }
        public override List<VMAbstractAssetSet> GetAssetSets()
        {
            return new List<VMAbstractAssetSet>() { ScenarioAssetSet };
        }

        [SerializeField]
        private PCScenarioAssetSet ScenarioAssetSet;

        public string ScenarioId = "";
        public bool ForceRunScenario;

        [NonSerialized] 
        bool RunScenario;
        
        /// <summary>
        /// A null or empty id switches scenario running off but keeps the old ScenarioId. Telemetry
        /// then reports "Default" instead of that id.
        /// </summary>
        public void SetScenario(string scenarioId = "")
        {
            if (scenarioId.IsNullOrEmpty())
            {
                RunScenario = false;
                return;
            }

            RunScenario = true;
            ScenarioId = scenarioId;
        }

        DifficultyLevel _SetDifficultyLevel;
        /// <summary>
        /// When nothing has been assigned, this lazily creates a level with every category at
        /// DefaultDifficultyLevelValue. The setter lets a caller supply a chosen level before
        /// Initialize copies it into RuntimeState.
        /// </summary>
        public DifficultyLevel SetDifficultyLevel
        {
            get
            {
                if (_SetDifficultyLevel == null)
                {
                    _SetDifficultyLevel = GenericFactory.Create<DifficultyLevel>(this);
                    _SetDifficultyLevel.Initialize(DifficultyLevel.DefaultDifficultyLevelValue);
                }
                return _SetDifficultyLevel;
            }
            set { _SetDifficultyLevel = value; }
        }

        /// <summary>
        /// The difficulty level is stored before the scenario block because
        /// ReadPresetDifficultyLevel may replace it with the scenario's preset. Telemetry is set
        /// before the early return so default games report too. An unknown id is logged by
        /// GetScenarioAssetById, and the game then runs with no ScenarioToRun.
        /// </summary>
        public void Initialize()
        {
            RuntimeState.CreatedFromRevisionNumber = BuildData.RevisionNumber;
            RuntimeState.DifficultyLevel = SetDifficultyLevel;
            RuntimeState.DifficultyLevel.SetParent(RuntimeState);

            SetGameSettingsStateInTelemetry();
            
            if (!RunScenario)
                return;

            var scenarioAsset = GetScenarioAssetById(ScenarioId);
            if (scenarioAsset)
            {
                var scenario = GenericFactory.Create<PCScenario>(RuntimeState, "Scenarios");
                scenario.Initialize(scenarioAsset);
                RuntimeState.ScenarioToRun = scenario;
                ReadPresetDifficultyLevel(scenario);
                float multiplicator = Defaults.StartingResourcesMultiplicator();
                scenario.MultiplyInitialResources(multiplicator);
            }
        }

        /// <summary>
        /// Only saves that lack a creating revision are filled in. They get
        /// PCGameController.loadGameRevision when it is positive, else the current build's
        /// revision.
        /// </summary>
        public void OnGameLoaded()
        {
            if (RuntimeState.CreatedFromRevisionNumber.IsNullOrEmpty())
            {
                int gameRevisionNumber = PCGameController.loadGameRevision;
                if (gameRevisionNumber > 0)
                    RuntimeState.CreatedFromRevisionNumber = gameRevisionNumber.ToString();
                else
                    RuntimeState.CreatedFromRevisionNumber = BuildData.RevisionNumber;
            }
        }

        private void ResetFields()
        {
            RunScenario = false;
        }

        /// <summary>
        /// The first asset whose Data.ID equals the id wins. When none matches, the error is logged
        /// and null is returned.
        /// </summary>
        public PCScenarioAsset GetScenarioAssetById(string scenarioId)
        {
            var result = ScenarioSet.GetAssets().FirstOrDefault((PCScenarioAsset asset) => { return asset.Data.ID == scenarioId; });
            if (!result)
                Debug.LogError($"PCScenarioManager: Couldn't find scenario with id \"{scenarioId}\". Default gameplay was loaded instead.");
			return result;
        }

        /// <summary>
        /// Does nothing for a null scenario or an empty preset array. Otherwise it replaces the
        /// runtime level with a new one filled in category order by
        /// DifficultyLevel.Initialize(int[]), so the level taken from SetDifficultyLevel is
        /// dropped.
        /// </summary>
        public void ReadPresetDifficultyLevel(PCScenario scenarioToRun)
        {
            if (!scenarioToRun)
                return;

            if (scenarioToRun.PresetDifficultyLevel.Length == 0)
                return;

            RuntimeState.DifficultyLevel = GenericFactory.Create<DifficultyLevel>(RuntimeState);
            RuntimeState.DifficultyLevel.Initialize(scenarioToRun.PresetDifficultyLevel);
        }

        public List<string> GetScenarioStartingTribesIds()
        {
            return RuntimeState.ScenarioToRun?.GetStartingTribesIds();
        }

        public PCScenario ScenarioToRun => RuntimeState != null ? RuntimeState.ScenarioToRun : null;

        public void SetGameSettingsStateInTelemetry()
        {
            if (TelemetryManager.HostIsInitialized)
            {
                TelemetryManager.TrySetState("scenario", RunScenario ? $"\"{ScenarioId}\"" : "\"Default\"");
            }
        }

        /// <summary>
        /// Context slots are 1-based: tribes[0] becomes tribe 1 and its leader becomes leader 1.
        /// Effects run in this order: general effects, mandatory exploration events, extra
        /// exploration events, then only the PCEffectCityAddFlag success effects of skipped quests.
        /// The pooled context is returned at the end.
        /// </summary>
        public void ExecuteEffects(List<PCCitizenTribe> tribes, List<PCQuest> skippedQuests)
        {
            if (ScenarioToRun == null)
                return;

            PCConditionDefaultContext generalContext = PoolingManager.Create<PCConditionDefaultContext>(this);
            for (int i = 0; i < tribes.Count; i++)
            {
                generalContext.SetTribe(i+1, tribes[i]);
                generalContext.SetLeader(i+1, tribes[i].TribeLeader);
            }
                
            foreach (var effect in ScenarioToRun.Asset.EffectDescriptionsReadOnly)
                effect.Execute(generalContext);

            // The mandatory pass's count is passed into the extra pass, so both passes share one
            // ExplorationEventsCount limit.
            int addedNotesCount = 0;
            addedNotesCount = ExecuteExplorationEventsEffect(generalContext, addedNotesCount, ScenarioToRun.Asset.MandatoryExplorationEventsEffectDescriptionsReadOnly.ToList());
            _ = ExecuteExplorationEventsEffect(generalContext, addedNotesCount, ScenarioToRun.Asset.ExtraExplorationEventsEffectDescriptionsReadOnly.ToList());

            foreach (var skippedQuest in skippedQuests)
                foreach (var successEffect in skippedQuest.Asset.SuccessEffectsReadOnly)
                    if (successEffect.Effect is PCEffectCityAddFlag)
                        successEffect.Execute(generalContext);

            PoolingManager.ReturnToPool(generalContext);
        }

        /// <summary>
        /// Reseeds UnityEngine.Random with the game seed, then shuffles and adds events greedily.
        /// An effect runs only if its whole count still fits within the limit. For example, with a
        /// limit of 5, 3 already added, and counts of 3, 2, 1 in shuffled order: the 3 is skipped
        /// (6 &gt; 5), the 2 runs (total 5), and the loop then stops. Effects that are not
        /// PCEffectCityAddExplorationEvent never run here.
        /// </summary>
        private int ExecuteExplorationEventsEffect(PCConditionDefaultContext generalContext, int howManyNotesAdded, List<PCEffectDescription> effectDescriptions)
        {
            int scenarioAllowedNotesCount = ScenarioToRun.Asset.Data.ExplorationEventsCount;

            UnityEngine.Random.InitState(GameManager.GetSeed());
            effectDescriptions.Shuffle();
            foreach (var effectDecription in effectDescriptions)
            {
                if (howManyNotesAdded >= scenarioAllowedNotesCount)
                    break;
                if (effectDecription.Effect is PCEffectCityAddExplorationEvent addNoteEffect)
                {
                    var notesCount = addNoteEffect.GetExplorationEventsCount(effectDecription);
                    if (howManyNotesAdded + notesCount <= scenarioAllowedNotesCount)
                    {
                        howManyNotesAdded += notesCount;
                        effectDecription.Execute(generalContext);
                    }
                }
            }
            return howManyNotesAdded;
        }

        /// <summary>
        /// Builds Odin dropdown items with each scenario id as both label and value, or returns an
        /// empty list when the static set is null.
        /// </summary>
        private static IEnumerable GetAllScenariosIds()
        {
            if (_staticScenarioAssetSet)
            {
                return _staticScenarioAssetSet.GetAssets().Select(x => new ValueDropdownItem(x.Data.ID, x.Data.ID));
            }
            else return new List<ValueDropdownItem>();
        }

        public void RefreshAssetSet()
        {
            RefreshAssetSet(GetDefaultRefreshTuple(ScenarioAssetSet.Data.WorksheetName));
        }

        /// <summary>
        /// Sheet data is reloaded only if ShouldRefreshAssetSet matches this worksheet in the list.
        /// Effects are then reparsed for every asset in any case. A parse failure is logged with
        /// the scenario id, and the loop moves on to the next asset.
        /// </summary>
        public void RefreshAssetSet(List<Tuple<string, bool>> fileNamesWithIsAdditive)
        {
            if (ScenarioAssetSet)
            {
                if (ShouldRefreshAssetSet(fileNamesWithIsAdditive, ScenarioAssetSet.Data.WorksheetName, out var isAdditive))
                {
                    if (ScenarioAssetSet.RefreshDataSetWithAssets(null, isAdditive: isAdditive))
                        Debug.Log("Refresh successful!!!");
                }
            }
            var assets = ScenarioAssetSet.GetAssets();
            foreach (var asset in assets)
            {
                try
                {
                    asset.ParseEffects();
                }
                catch (Exception e)
                {
                    Debug.LogError($"Incorrect data for scenario [{asset.Data.ID}]");
                }
            }
        }
    }
}
