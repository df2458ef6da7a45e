/*
 * Wraps one leader comment asset as a runtime object that the leaders comments manager state can
 * evaluate, time and hand back. Initialize must run first: it links the asset and the manager
 * state, resolves the optional hyperlink building, creates the pooled condition context and
 * records the non-empty skill keys. Condition checks go to the game events manager's condition
 * manager, with this object passed as the context. The tribe, leader, actor and cluster accessors
 * all forward to the pooled context. Once used, the comment goes back to the manager through
 * RequestCommentReturn, either when its tick timer fires or through a forced call, and it also
 * keeps a cache of condition solvers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PC.Actors;
using PC.Comments;
using PC.Conditions;
using PC.GameEvents;
using PC.Localization;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Serialization;
using IXRANEX;
using Zenject;

namespace PC.Citizens
{
    public class PCCitizenLeaderCommentInstance :
        VMSerializableScriptableObject,
        IConditionTribeContext, IConditionLeaderContext, IConditionActorContext, IConditionClusterContext,
        ISubjectOfLeadersComments, ICanHashSolverContext
    {
        /// <summary>
        /// These values all read straight from the asset data, so they throw until Initialize has
        /// set CommentAsset.
        /// </summary>
        public string ID => CommentAsset.Data.ID;
        public int NumberOfSnippets => CommentAsset.Data.NumberOfSnippets;
        public int Priority => CommentAsset.Data.Priority;
        public int MinReturnTime => CommentAsset.Data.CanReturnAfter;
        public bool Instant => CommentAsset.Data.Instant;
        /// <summary>
        /// A CanReturnAfter of zero or more allows a return: 0 gives true, while -1 gives false.
        /// </summary>
        public bool CanReturn => CommentAsset.Data.CanReturnAfter > -1;
        public string HyperlinkBuildingId => CommentAsset.Data.HyperlinkBuildingID;
        /// <summary>
        /// Each call builds a new list from the flags, so edits to the result do not change the
        /// asset data.
        /// </summary>
        public List<string> SetFlagsList => CommentAsset.Data.SetFlags.ToList();
        public List<string> RemoveFlagsList => CommentAsset.Data.RemoveFlags.ToList();

        [Inject] private PCBuildingManager BuildingManager;

        [Inject] private PCConditionalKeysManager LocalizationManager;

        /// <summary>
        /// Holds the per-condition values from the last CheckConditionsAndSetContext call, as
        /// returned by GetLastCheckResults; it is null until that call runs.
        /// </summary>
        [SerializeField] private IReadOnlyDictionary<string, object> ConditionsResultsValues;
        
        [field: SerializeField] public PCCitizenLeaderCommentAsset CommentAsset { get; private set; }
        [field: SerializeField] public PCCitizenLeadersCommentsManagerState RuntimeCommentManager { get; private set; }
        [field: SerializeField] public PCTimeTickBasedEvent Timer { get; set; }
        [field: SerializeField] public PCBuilding HyperlinkBuilding { get; private set; }

        [field: SerializeField] public PCConditionDefaultContext Context { get; private set; }

        /// <summary>
        /// Condition checks reach the condition manager through this chain, so Initialize must have
        /// set RuntimeCommentManager first.
        /// </summary>
        private PCGameEventsManagerState GetRuntimeEventManagerState() => RuntimeCommentManager.GameEventsManager.GetState();

        public IReadOnlyDictionary<string, object> GetLastCheckResults() => ConditionsResultsValues;
        
        /// <summary>
        /// Result of the most recent CheckConditionsAndSetContext; CheckConditions leaves it
        /// unchanged.
        /// </summary>
        [field: SerializeField] public bool CheckedResultWhileSetContext { get; private set; }

        /// <summary>
        /// Maps a skill name such as Discipline to the asset's key for that skill; only skills
        /// whose key is non-empty get an entry.
        /// </summary>
        [SerializeField] private SerializableDictionary<string, string> NotEmptySkillKeysVsSkillId;
        public IReadOnlyDictionary<string, string> GetNotEmptySkillKeysVsSkillId() => NotEmptySkillKeysVsSkillId;

        #region IConditionContext
        
        public string GetContextId() => CommentAsset.Data.ID;

        #endregion
        #region IConditionTribeContext

        /// <summary>
        /// These accessors forward to Context, which Initialize creates.
        /// </summary>
        public List<int> GetTribeKeys() => Context.GetTribeKeys();
        public PCCitizenTribe GetTribe(int id) => Context.GetTribe(id);
        public void SetTribe(int id, PCCitizenTribe tribe) => Context.SetTribe(id, tribe);

        #endregion
        #region IConditionLeaderContext

        public List<int> GetLeaderKeys() => Context.GetLeaderKeys();
        public PCCitizenLeader GetLeader(int id) => Context.GetLeader(id);
        public void SetLeader(int id, PCCitizenLeader leader) => Context.SetLeader(id, leader);
        
        #endregion
        #region IConditionActorContext

        public List<int> GetActorKeys() => Context.GetActorKeys();
        public PCActorInstance GetActor(int id) => Context.GetActor(id);
        public void SetActor(int id, PCActorInstance actor) => Context.SetActor(id, actor);
        public bool IsAnyActorAssigned()  => Context.IsAnyActorAssigned();

        #endregion
        #region IConditionClusterContext

        public List<int> GetClusterKeys() => Context.GetClusterKeys();
        public PCCluster GetCluster(int id) => Context.GetCluster(id);
        public void SetCluster(int id, PCCluster leader) => Context.SetCluster(id, leader);

        #endregion

        public void ClearConditionContext() => Context.ClearConditionContext();

        /// <summary>
        /// Sets up the instance and returns it, so creation and initialization can be chained in
        /// one expression.
        /// </summary>
        public PCCitizenLeaderCommentInstance Initialize(
            PCCitizenLeaderCommentAsset commentAsset,
            PCCitizenLeadersCommentsManagerState runtimeCommentManager)
        {
            void AddNotEmptySkillKeysVsSkillId(string key, string value)
            {
                // The dictionary is created lazily, so it stays null when the asset has no skill
                // keys.
                NotEmptySkillKeysVsSkillId ??= new SerializableDictionary<string, string>();
                NotEmptySkillKeysVsSkillId.Add(key, value);
            }
            
            RuntimeCommentManager = runtimeCommentManager;
            
            CommentAsset = commentAsset;
            // The Unity object name becomes the comment ID, the same value GetContextId returns.
            name = CommentAsset.Data.ID;

            // HyperlinkBuilding is assigned only when an id is given and the building manager
            // finds that building; otherwise it keeps its current value.
            if (!HyperlinkBuildingId.IsNullOrEmpty() && BuildingManager.TryGetBuilding(HyperlinkBuildingId, out var building))
            {
                HyperlinkBuilding = building;
            }
            
            // The pooled context is created with this instance passed to it, and all condition
            // context interface methods forward to it.
            Context = PoolingManager.Create<PCConditionDefaultContext>(this);
            
            // For example, an asset that sets only EducationKey yields the single pair Education
            // mapped to that key.
            if(!CommentAsset.Data.DisciplineKey.IsNullOrEmpty()) AddNotEmptySkillKeysVsSkillId("Discipline", CommentAsset.Data.DisciplineKey); 
            if(!CommentAsset.Data.EducationKey.IsNullOrEmpty()) AddNotEmptySkillKeysVsSkillId("Education", CommentAsset.Data.EducationKey); 
            if(!CommentAsset.Data.ExpressionKey.IsNullOrEmpty()) AddNotEmptySkillKeysVsSkillId("Expression", CommentAsset.Data.ExpressionKey); 
            if(!CommentAsset.Data.FortitudeKey.IsNullOrEmpty()) AddNotEmptySkillKeysVsSkillId("Fortitude", CommentAsset.Data.FortitudeKey); 
            if(!CommentAsset.Data.PrecisionKey.IsNullOrEmpty()) AddNotEmptySkillKeysVsSkillId("Precision", CommentAsset.Data.PrecisionKey);
            
            return this;
        }

        public override void OnDestroy()
        {
            // Destroying the instance stops its timer and hands it back to the manager, but only
            // when the game controller allows OnDestroy work for this object.
            if (PCGameController.CanExecuteOnDestroyMethod(this))
            {
                ForceReturnTimeReached();
            }

            base.OnDestroy();
        }

        public bool CheckConditionsAndSetContext()
        {
            // Runs the asset's conditions and dependencies and lets the condition manager fill
            // this context; both the pass or fail result and the per-condition values are kept for
            // later reads.
            CheckedResultWhileSetContext = GetRuntimeEventManagerState().ConditionManager.CheckConditionsAndSetContextAndActor(
                CommentAsset.ConditionDescriptionsReadOnly, 
                CommentAsset.Data.Dependencies, 
                this, 
                out var conditionsResultsValues);

            ConditionsResultsValues = conditionsResultsValues;
                
            return CheckedResultWhileSetContext;
        }
        
        public bool CheckConditions()
        {
            // Evaluates the same conditions and dependencies but stores neither the result nor the
            // values.
            return GetRuntimeEventManagerState().ConditionManager.CheckConditions(CommentAsset.ConditionDescriptionsReadOnly, CommentAsset.Data.Dependencies, this);
        }

        /// <summary>
        /// Cache of solver containers keyed by condition description collections; it is left out of
        /// JSON, and the accessors below recreate it when it is null.
        /// </summary>
        [JsonIgnore]
        private Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer> HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();

        public void RunReturnTimer()
        {
            // Any existing timer is detached first, so its callback no longer fires for this
            // comment once the new timer replaces it.
            if (Timer != null)
            {
                Timer.Unregister(OnReturnTimeReached, true);
                Timer = null;
            }
            
            Timer = PoolingManager.Create<PCTimeTickBasedEvent>();
            // MinReturnTime, which comes from the asset's CanReturnAfter, is passed as the new
            // timer's duration argument.
            Timer.Initialize(MinReturnTime, OnReturnTimeReached);
        }

        public void ForceReturnTimeReached()
        {
            // The timer is detached and disposed before the return request; the return is
            // requested whether or not a timer was running.
            if (Timer)
            {
                Timer.Unregister(OnReturnTimeReached, true);
                Timer.Dispose();
                Timer = null;
            }
            
            RuntimeCommentManager.RequestCommentReturn(this);
        }
        
        private void OnReturnTimeReached(PCTimeTickBasedEvent timeTickBasedEvent)
        {
            // The reference is cleared before the return, so a later ForceReturnTimeReached will
            // not unregister or dispose this finished timer.
            Timer = null;

            RuntimeCommentManager.RequestCommentReturn(this);
        }

        public string GetSnippetByIdeologyCombinationType(EIdeologyCombinationType combinationType, out PCConditionalKey selectedKey, PCCitizenLeader leader, bool radical = false)
        {
            // It is set up front so the None case, which does no lookup, still leaves the out
            // value null. Each other case picks the asset key for that ideology and asks the
            // localization manager for the next translation, with this comment as the context. An
            // unknown value throws.
            selectedKey = null;

            return combinationType switch
            {
                EIdeologyCombinationType.OldWorldAutocracy => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.OldWorldAutocracyKey, out selectedKey, leader, this),
                EIdeologyCombinationType.OldWorldLiberty => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.OldWorldLibertyKey, out selectedKey, leader,this),
                EIdeologyCombinationType.NewWorldAutocracy => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.NewWorldAutocracyKey, out selectedKey, leader,this),
                EIdeologyCombinationType.NewWorldLiberty => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.NewWorldLibertyKey, out selectedKey, leader,this),
                EIdeologyCombinationType.None => "",

                _ => throw new ArgumentOutOfRangeException(nameof(combinationType), combinationType, null)
            };
        }

        public string GetSnippetByConditionTargetId(int targetId, out PCConditionalKey selectedKey, PCCitizenLeader leader)
        {
            // Targets 1 to 3 pick the matching ConditionsTarget key. Any other id, for example 0
            // or 4, sets selectedKey to null and returns an empty string.
            return targetId switch
            {
                1 => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.ConditionsTarget1Key, out selectedKey, leader, this),
                2 => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.ConditionsTarget2Key, out selectedKey, leader, this),
                3 => LocalizationManager.NextTranslationForLeaderCommentFromId(CommentAsset.Data.ConditionsTarget3Key, out selectedKey, leader, this),
                _ => (selectedKey = null) != null ? string.Empty : string.Empty
            };
        }

        public bool HasConditionType(Type conditionType)
        {
            return CommentAsset.ConditionTypeToDescriptions.ContainsKey(conditionType);
        }

        public List<Type> ConditionTypes()
        {
            return CommentAsset.ConditionTypeToDescriptions.Keys.ToList();
        }

        public bool HasAnyOfConditionType(List<Type> conditionTypes)
        {
            int count = conditionTypes.Count;
            
            // A missing asset or condition map gives false, and so does an empty type list,
            // because the inner loop never runs.
            if (CommentAsset == null || CommentAsset.ConditionTypeToDescriptions == null)
            {
                return false;
            }
            
            // Each condition type of the asset is compared with each requested type, stopping at
            // the first exact type match, so subclasses do not count.
            foreach (Type conditionDescriptionType in CommentAsset.ConditionTypeToDescriptions.Keys)
            {
                for (int index = 0; index < count; index++)
                {
                    if (conditionTypes[index] == conditionDescriptionType)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// These leader relation queries always answer false when a comment is the subject.
        /// </summary>
        public bool DidLeaderGetComment(PCCitizenLeader leader) => false;

        public bool DoLeaderAgreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2) => false;

        public bool DoLeaderDisagreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2) => false;

        public bool HasSolver(IReadOnlyCollection<PCConditionDescription> key) => HashedSolvers.TryGetValue(key, out _);

        public bool TryGetSolver(IReadOnlyCollection<PCConditionDescription> key, out PCConditionVariantSolversContainer solver)
        {
            if (HashedSolvers == null)
                HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();
            return HashedSolvers.TryGetValue(key, out solver);
        }

        public void SetSolver(IReadOnlyCollection<PCConditionDescription> key, PCConditionVariantSolversContainer solver)
        {
            if (HashedSolvers == null)
                HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();
            // Indexer assignment replaces any solver already stored for the same key instead of
            // throwing.
            HashedSolvers[key] = solver;
        }

        public void ClearHashedSolvers()
        {
            if (HashedSolvers == null)
                HashedSolvers = new Dictionary<IReadOnlyCollection<PCConditionDescription>, PCConditionVariantSolversContainer>();

            HashedSolvers.Clear();
        }

        /// <summary>
        /// Produces, for example, "[snip:3] [prio:5] [Instant] " followed by the ID; non-instant
        /// comments show [Interval] instead.
        /// </summary>
        public string CommentToDebugString()
        {
            string line1 = $"[snip:{NumberOfSnippets}] [prio:{Priority}] ";
            string line2 = Instant ? "[Instant]" : "[Interval]";

            return line1 + line2 + " " + CommentAsset.Data.ID;
        }
    }
}
