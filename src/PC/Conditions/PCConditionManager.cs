/*
 * Decides whether a list of numbered condition descriptions satisfies a dependency formula, using
 * a CalcEngine instance in which each condition Id is a variable holding that condition's result.
 * Conditions on the city, location, scavenger and quest targets are checked directly against the
 * context. Other targets are resolved by a variant solver container, which tries assignments of
 * concrete elements, and the best passing assignment is written back into the context. A second
 * pass can rerun the check on only the conditions that matter, with the chosen elements held
 * fixed. The engine is one shared instance, reset at the start of each check. The class also picks
 * an actor for contexts that need one, validates formulas and looks up condition assets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CalcEngine;
using Newtonsoft.Json;
using Sirenix.OdinInspector;
using PC.Actors;
using PC.Citizens;
using PC.Comments;
using PC.Effects;
using PC.GameEvents;
using PC.Quests;
using UnityEngine;
using IXRANEX;
using Zenject;
using Debug = UnityEngine.Debug;

namespace PC.Conditions
{
    [CreateAssetMenu(fileName = "PCConditionManager", menuName = "PC/Conditions/ConditionManager")]
    public class PCConditionManager : VMSerializableScriptableObject
    {
        /// <summary>
        /// Formulas that count as plain conjunctions for the fast check. Only exact text matches
        /// count, so an equivalent formula written differently just skips the shortcut in
        /// FastCheckIfCanBeTrue.
        /// </summary>
        private static readonly ReadOnlyCollection<string> DependenciesWithOnlyAND = new ReadOnlyCollection<string>(new List<string>(){
            "C1",
            "AND(C1,C2)",
            "AND(C1,C2,C3)",
            "AND(C1,C2,C3,C4)",
            "AND(C1,C2,C3,C4,C5)",
            "AND(C1,C2,C3,C4,C5,C6)",
        });
        /// <summary>
        /// One-shot flag: when set, the next CheckConditionsAndSetContext call deletes all hashed
        /// solvers and then clears the flag.
        /// </summary>
        public bool RemoveAllHash = false;

        /// <summary>
        /// Injected services, handed to the solver container and used to find actors and active
        /// tribes.
        /// </summary>
        [Inject] private PCCitizenManager CitizenManager;
        [Inject] private PCActorsManager ActorsManager;
        [Inject] private PCClusterManager ClusterManager;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticFieldsOnGameStart() 
        {
        }

        /// <summary>
        /// Prefix of the condition variable names. The n-th condition, counting from 1, is expected
        /// to be called "C" followed by n, as listOfNecessaryConditions and
        /// CheckIfDependenciesIsCorrect assume.
        /// </summary>
        const string conditionDescriptionPrefix = "C";

        /// <summary>
        /// Shared engine, created lazily and kept out of JSON. Every evaluation in this class
        /// reuses it and replaces its Variables each time.
        /// </summary>
        [JsonIgnore]
        CalcEngine.CalcEngine DefaultCalcEngine;
        
        /// <summary>
        /// Condition assets indexed first by target and then by type name; TryGetCondition reads
        /// from it.
        /// </summary>
        [SerializeField]
        Dictionary<PCCondition.ETarget, Dictionary<string, PCCondition>> Conditions = new Dictionary<PCCondition.ETarget, Dictionary<string, PCCondition>>();
        
        public IReadOnlyDictionary<PCCondition.ETarget, Dictionary<string, PCCondition>> ReadOnlyConditions => Conditions;

        public void ClearCalcEngine()
        {
            DefaultCalcEngine = GetClearCalcEngine();
        }
        
        public CalcEngine.CalcEngine GetClearCalcEngine()
        {
            // The first call only creates the engine. Later calls install a fresh case-insensitive
            // variable table, and they switch caching off and back on, so expressions parsed for
            // earlier formulas are dropped while caching stays enabled.
            if (DefaultCalcEngine == null)
                DefaultCalcEngine = new CalcEngine.CalcEngine();
			else
			{
				DefaultCalcEngine.Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                DefaultCalcEngine.CacheExpressions = false;
                DefaultCalcEngine.CacheExpressions = true;
			}
            return DefaultCalcEngine;
        }
        
        /// <summary>
        /// Installs the given variables on the shared engine and evaluates the formula. A null or
        /// empty formula counts as true without touching the engine.
        /// </summary>
        public object EvaluateDefaultCalcEngine(IDictionary<string, object> variables, string expression, string contextId = null)
        {
            if (DefaultCalcEngine == null)
                DefaultCalcEngine = new CalcEngine.CalcEngine();
            DefaultCalcEngine.Variables = variables;
            
            return expression.IsNullOrEmpty() ? true : DefaultCalcEngine.Evaluate(expression, contextId);
        }

        /// <summary>
        /// Checks every condition once against the context and evaluates the formula over the
        /// results. There is no variant search, and nothing is written back to the context.
        /// </summary>
        public bool CheckConditions(IReadOnlyCollection<PCConditionDescription> conditions, string dependencies, IConditionContext context)
        {
            string contextId = context == null ? "null" : context.ToString();

            if (conditions.IsNullOrEmpty())
                return true;

            CalcEngine.CalcEngine calculator = GetClearCalcEngine();

            Dictionary<string, object> calculatorVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PCConditionDescription condition in conditions)
                calculatorVariables[condition.Id] = condition.CheckCondition(context);

            // A single condition is its own formula, whatever dependencies holds. With several
            // conditions and an empty formula, EvaluateDefaultCalcEngine returns true. The result
            // is cast to bool, so the formula must produce a boolean.
            string dependenciesFormula = conditions.Count == 1 ? conditions.First().Id : dependencies;
            return (bool)EvaluateDefaultCalcEngine(calculatorVariables, dependenciesFormula, contextId);
        }

        /// <summary>
        /// Runs the full check and then makes sure the context has an actor. The actor is assigned
        /// whether or not the check passed.
        /// </summary>
        public bool CheckConditionsAndSetContextAndActor(IReadOnlyCollection<PCConditionDescription> readOnlyConditions, string dependencies, IConditionContext context, out IReadOnlyDictionary<string, object> conditionsResultsValues, IConditionDefaultContext preSetContext = null, bool removeOptionalContextIfFalse = true, bool addExtraQuestConditions = true, bool useFastCheck = true)
        {
            var result = CheckConditionsAndSetContext(readOnlyConditions, dependencies, context, out conditionsResultsValues, preSetContext, removeOptionalContextIfFalse, addExtraQuestConditions, useFastCheck);
            
            AssignActorIfNeeded(context);

            return result;
        }

        /// <summary>
        /// Fills actor slot 1 of an actor-holding context that has no actor yet; minievents and
        /// promise quests are left alone. Candidates are tried in this order: the actor already on
        /// the event's quest, the quest's own ActorID, the event hub's ActorID, a random non-leader
        /// from the active tribes, then any actor from those tribes.
        /// </summary>
        public void AssignActorIfNeeded(IConditionContext context)
        {
            PCGameEventInstance parentGameEventInstance = context as PCGameEventInstance;
            var actorAssigner = context as IConditionActorContext;
            if (actorAssigner != null)
            {
                if (!(parentGameEventInstance != null && parentGameEventInstance.HubAsset.Data.Minievent))
                {
                    bool isPromiseQuestWithNoActor = false;
                    var quest = context as PCQuest;
                    if(quest != null)
                        isPromiseQuestWithNoActor = quest.IsPromiseQuest;
                    
                    if (!actorAssigner.IsAnyActorAssigned() && !isPromiseQuestWithNoActor)
                    {
                        PCActorInstance selectedActor = null;
                            
                        if (selectedActor == null && parentGameEventInstance != null && parentGameEventInstance.Quest != null && parentGameEventInstance.Quest.IsAnyActorAssigned())
                            selectedActor = parentGameEventInstance.Quest.GetAssignActor();
                        
                        if (selectedActor == null && context is PCQuest contextQuest && !contextQuest.ActorID.IsNullOrEmpty())
                            ActorsManager.TryGetActorInstanceWithId(contextQuest.ActorID, out selectedActor);
                        
                        if (selectedActor == null && context is PCGameEventInstance eventInstance && !eventInstance.HubAsset.Data.ActorID.IsNullOrEmpty())
                            ActorsManager.TryGetActorInstanceWithId(eventInstance.HubAsset.Data.ActorID, out selectedActor);

                        HashSet<PCCitizenTribe> activeTribes = CitizenManager.GetState().CachedActiveTribes;
                        
                        if (selectedActor == null)
                            selectedActor = ActorsManager.GetState().GetRandomNonLeaderActorFromTribes(activeTribes);
                        
                        if (selectedActor == null)
                            selectedActor = ActorsManager.GetState().GetRandomActorFromTribes(activeTribes);
                        
                        if (selectedActor != null)
                            actorAssigner.SetActor(1, selectedActor);

                        // A missing actor is reported only when citizens exist, so an empty
                        // population produces no error.
                        if (selectedActor == null && CitizenManager.GetAllCitizens().Count() > 0)
                            Debug.LogError($" {nameof(CheckConditionsAndSetContextAndActor)}: No available actors to set");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a pooled default context holding the leader's actor, the leader and the leader's
        /// tribe in slot 1, for use as a preSetContext.
        /// </summary>
        public PCConditionDefaultContext CreatePresetContextForLeader(PCCitizenLeader leader)
        {
            PCConditionDefaultContext preSetContext = PoolingManager.Create<PCConditionDefaultContext>(this);
            preSetContext.SetActor(1, leader.Actor);
            preSetContext.SetLeader(1, leader);
            preSetContext.SetTribe(1, leader.Tribe);
            return preSetContext;
        }

        public void DeleteAllHashedSolversIfNeeded()
        {
            if (!RemoveAllHash)
                return;

            PCConditionVariantSolversContainer.DeleteAllHashedSolvers();
            RemoveAllHash = false;
        }
        
        /// <summary>
        /// Checks the conditions against the formula while choosing which concrete elements the
        /// context should use, then writes the best choice into the context. Per-Id results come
        /// back through conditionsResultsValues, which stays null when there is no formula. An
        /// empty formula, even after borrowing the quest's, returns true without any check.
        /// </summary>
        public bool CheckConditionsAndSetContext(IReadOnlyCollection<PCConditionDescription> readOnlyConditions, string dependencies, IConditionContext context, out IReadOnlyDictionary<string, object> conditionsResultsValues, IConditionDefaultContext preSetContext = null, bool removeOptionalContextIfFalse = true, bool addExtraQuestConditions = true, bool useFastCheck = true)
        {
            DeleteAllHashedSolversIfNeeded();
            string contextId = context == null ? "null" : context.GetContextId();

            conditionsResultsValues = null;
            List<PCConditionDescription> conditions = new List<PCConditionDescription>(readOnlyConditions);
            // When the context belongs to a quest that is a different object from the context
            // itself, the quest's conditions are appended. The quest's formula is used if none was
            // given.
            if (addExtraQuestConditions && context is IConditionQuestContext questContext)
            {
                var quest = questContext.GetQuest();
                if (quest != null && quest != context)
                {
                    if(questContext.QuestConditionDescriptions!=null) 
                        conditions.AddRange(questContext.QuestConditionDescriptions);
                    if (dependencies.IsNullOrEmpty())
                        dependencies = questContext.QuestConditionDependencies;
                }     
            }
            
            if (dependencies.IsNullOrEmpty())
            {
                return true;
            }

            context?.ClearConditionContext();
            CalcEngine.CalcEngine calculator = GetClearCalcEngine();

            Dictionary<string, object> calculatorVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            conditionsResultsValues = calculatorVariables;
            
            // Every Id gets a placeholder first, so each variable exists when the formula is
            // evaluated. The placeholder is a string, not a bool, so it never counts as a true
            // condition below.
            for (int i = 0; i < conditions.Count; i++)
                calculatorVariables[conditions[i].Id] = "not checked.";

            // These targets need no element choice and are checked straight against the context.
            // The remaining conditions get their values when a variant is applied.
            CheckConditionsOfTargetAndSetInCalculator(conditions, calculatorVariables, context, PCCondition.ETarget.City);
            CheckConditionsOfTargetAndSetInCalculator(conditions, calculatorVariables, context, PCCondition.ETarget.Location);
            CheckConditionsOfTargetAndSetInCalculator(conditions, calculatorVariables, context, PCCondition.ETarget.Scavenger);
            CheckConditionsOfTargetAndSetInCalculator(conditions, calculatorVariables, context, PCCondition.ETarget.Quest);

            var comments = context is ISubjectOfLeadersComments c ? c : null;
                

            PCConditionVariantSolversContainer variantSolverContainer =
                PCConditionVariantSolversContainer.GetSolver(readOnlyConditions, CitizenManager, ActorsManager, ClusterManager, conditions, context, preSetContext, comments);
            
            // There are too few candidate elements to give each referenced id its own, so the
            // check fails outright.
            if (!variantSolverContainer.ValidateCounts())
                return false;
            
            // The best variant is tracked separately for passing and failing formulas, ranked by
            // how many variables are true. The strict comparison keeps the earliest variant when
            // counts tie.
            int maxTrueConditionsCount = Int32.MinValue;
            int maxTrueVariantIndex = -1;
            int maxFalseConditionsCount = Int32.MinValue;
            int maxFalseVariantIndex = -1;
           
            // With a pure AND formula, one false city condition means no variant can pass. The
            // search is then skipped and control falls through to the failure path.
            if (!useFastCheck || FastCheckIfCanBeTrue(dependencies, conditions, context))
            {
                for (int i = 0; i < variantSolverContainer.VariantsIndexes.Count; i++)
                {
                    SetVariantTocheck(variantSolverContainer, i, calculatorVariables);

                    // Counts true values across all variables, including the directly checked
                    // ones. Example: C1 true, C2 false and C3 true gives 2.
                    var trueConditionsCount = calculatorVariables.Values.Count(value =>
                    {
                        if (value is bool boolValue && boolValue)
                        {
                            return true;
                        }

                        return false;
                    });
                    
                    if ((bool) EvaluateDefaultCalcEngine(calculatorVariables, dependencies, contextId))
                    {
                        if (trueConditionsCount > maxTrueConditionsCount)
                        {
                            maxTrueConditionsCount = trueConditionsCount;
                            maxTrueVariantIndex = i;
                        }
                    }
                    else if (trueConditionsCount > maxFalseConditionsCount)
                    {
                        maxFalseConditionsCount = trueConditionsCount;
                        maxFalseVariantIndex = i;
                    }
                }
            }

            // The passing variant is reapplied because the loop left the last variant's values in
            // place. SetResults then writes its elements into the real context.
            if (maxTrueVariantIndex >= 0)
            {
                SetVariantTocheck(variantSolverContainer, maxTrueVariantIndex, calculatorVariables);
                variantSolverContainer.SetResults(variantSolverContainer.VariantsIndexes[maxTrueVariantIndex]);
                if (removeOptionalContextIfFalse)
                { 
                    if (context is IConditionFullContext fullContext)
                    {
                        // If some conditions neither appear in the formula nor hold, the check is
                        // rerun on the rest. A pooled copy of the context serves as the preset, so
                        // the chosen elements stay fixed. The recursive call disables this pass
                        // and the quest extras, so it goes only one level deep. Afterwards the
                        // copy's contents replace the full context, and the copy goes back to the
                        // pool.
                        var necessaryConditions =
                            listOfNecessaryConditions(conditions, dependencies, calculatorVariables);

                        if (necessaryConditions.Count != conditions.Count)
                        {
                            PCConditionDefaultContext temporaryFullContext = PoolingManager.Create<PCConditionDefaultContext>(this);
                            EConditionContext.CopyContextFrom(temporaryFullContext, context);
                            var result = CheckConditionsAndSetContext(necessaryConditions, dependencies, context,
                                out IReadOnlyDictionary<string, object> resultsValues, temporaryFullContext, false, false);
                            EConditionContext.CopyContextFrom(fullContext.FullContext(), temporaryFullContext);
                            PoolingManager.ReturnToPool(temporaryFullContext);
                            return result;
                        }
                    }
                }

                return true;
            }

            // With no passing variant, the failing variant with the most true conditions is
            // applied, or the first variant if the search was skipped. The context and the
            // returned values therefore still reflect a concrete choice.
            if (variantSolverContainer.VariantsIndexes.Count > 0)
            {
                int index = Math.Max(0, maxFalseVariantIndex);
                SetVariantTocheck(variantSolverContainer, index, calculatorVariables);
                variantSolverContainer.SetResults(variantSolverContainer.VariantsIndexes[index]);
            }
            
            // Final evaluation over the applied values. This also covers the case where there are
            // no variants at all.
            return (bool) EvaluateDefaultCalcEngine(calculatorVariables, dependencies, contextId);
        }

        /// <summary>
        /// Returns false only when the formula is one of the plain AND forms and some city
        /// condition fails; in every other case a variant may still pass. Example: "AND(C1,C2)"
        /// with a false city condition C2 gives false.
        /// </summary>
        private bool FastCheckIfCanBeTrue(string dependencies, IReadOnlyCollection<PCConditionDescription> conditions, IConditionContext context)
        {
            if (ContainsOnlyAND(dependencies))
            {
                foreach (PCConditionDescription desc in conditions)
                {
                    if (desc.Target == PCCondition.ETarget.City && !desc.CheckCondition(context))
                    {
                        return false;
                    }       
                }
            }
            return true;
        }

        private bool ContainsOnlyAND(string dependencies)
        {
            return DependenciesWithOnlyAND.Contains(dependencies);
        }
        
        /// <summary>
        /// Keeps condition n, whose key is "C" plus n, when that key appears in the formula text or
        /// its value is true. Conditions that are absent from the formula and false are dropped.
        /// Example: formula "C1" with C2 true and C3 false keeps C1 and C2.
        /// </summary>
        private List<PCConditionDescription> listOfNecessaryConditions(IReadOnlyCollection<PCConditionDescription> readOnlyConditions, string dependencies,
            Dictionary<string, object> calculatorVariables)
        {
            List<PCConditionDescription> necessaryConditions = new List<PCConditionDescription>();
            
            for (int i = 1; i <= readOnlyConditions.Count; i++)
            {
                string key = conditionDescriptionPrefix + i;
                bool containsEquation = calculatorVariables.ContainsKey(key) && (bool)calculatorVariables[key];
                if (dependencies.Contains(key) || containsEquation)
                    necessaryConditions.Add(readOnlyConditions.ElementAt(i-1));
            }

            return necessaryConditions;
        }
        
        /// <summary>
        /// Makes the container present the given variant, rechecks every condition with the
        /// container as the context, and stores each result under its condition Id.
        /// </summary>
        private void SetVariantTocheck(PCConditionVariantSolversContainer variantSolverContainer, int variantIndex ,Dictionary<string, object> calculatorVariables)
        {
            variantSolverContainer.SetVariantOfContexts(variantSolverContainer.VariantsIndexes[variantIndex]);
            Dictionary<PCConditionDescription, bool> results = new Dictionary<PCConditionDescription, bool>();
            foreach (PCConditionDescription c in variantSolverContainer.AllConditions)
            {
                results.Add(c, c.CheckCondition(variantSolverContainer));
            }

            foreach (var itemRestult in results)
            {
                calculatorVariables[itemRestult.Key.Id] = itemRestult.Value;
            }

        }
        
        /// <summary>
        /// Writes results only for conditions of one target and leaves every other variable
        /// unchanged.
        /// </summary>
        void CheckConditionsOfTargetAndSetInCalculator(IReadOnlyList<PCConditionDescription> conditions, IDictionary<string, object> calculatorVariables, IConditionContext context, PCCondition.ETarget target)
        {
            int conditionsCount = conditions.Count;
            for (int i = 0; i < conditionsCount; i++)
            {
                PCConditionDescription condition = conditions[i];
                if (condition.Target == target)
                    calculatorVariables[condition.Id] = condition.CheckCondition(context);
            }
        }
        
        /// <summary>
        /// Validates a formula by evaluating it with C1 through Cn all set to true. A parse or
        /// evaluation error is logged with the asset id and then rethrown. An empty formula is
        /// accepted.
        /// </summary>
        public static void CheckIfDependenciesIsCorrect(string dependencies, int conditionsCount, string assetId)
        {
            try
            {
                if (dependencies.IsNullOrEmpty())
                    return;
                
                CalcEngine.CalcEngine calc = new CalcEngine.CalcEngine();
                Dictionary<string, object> conditionVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for(int i=0; i<conditionsCount; i++)
                    conditionVariables[conditionDescriptionPrefix + (i+1).ToString()] = true;
                calc.Variables = conditionVariables;
                calc.Evaluate(dependencies, null);
            }
            catch(Exception)
            {
                Debug.LogError("Dependencies formula for [" + assetId + "] is incorrect: [" + dependencies +"]");
                throw;
            }
        }

        /// <summary>
        /// Looks up a condition asset by target and then by type. A miss at either level is logged
        /// and returns false with a null condition.
        /// </summary>
        public bool TryGetCondition(PCCondition.ETarget target, string type, out PCCondition condition)
        {
            if (Conditions.TryGetValue(target, out var conditionsOfTarget) && conditionsOfTarget.TryGetValue(type, out condition))
            {
                return true;
            }

            Debug.LogError($"Could not find condition: {target}.{type}");
            condition = null;
            return false;
        }
    }
}
