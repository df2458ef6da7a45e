/*
 * Combines up to four variant solvers (tribe, leader, actor and cluster) into a single condition
 * context. It lists every combination of their variants as index lists and lets callers select or
 * commit one. Solvers are created only for the context interfaces the given context implements.
 * Each context interface is answered by forwarding to the first solver that implements it. A
 * static cache built in GetSolver stores containers on contexts that can hold them. Promise quests
 * and preset contexts bypass that cache, and DeleteAllHashedSolvers empties all of it at once.
 */
using System;
using System.Collections.Generic;
using PC.Actors;
using PC.Citizens;
using PC.Comments;
using PC.GameEvents;
using PC.Quests;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions {
[JsonIgnoreSerialization]
    public class PCConditionVariantSolversContainer : IConditionTribeContext, IConditionLeaderContext, 
    IConditionActorContext, IConditionClusterContext, ISubjectOfLeadersComments {
        /// <summary>
        /// Each inner list holds one index per solver, in the order of Solvers, and -1 marks a
        /// solver that has no variants.
        /// </summary>
        public List<List<int>> VariantsIndexes { get; private set; }
        /// <summary>
        /// The concatenated SelectedConditions of all solvers, in solver order.
        /// </summary>
        public List<PCConditionDescription> AllConditions { get; private set; }


        /// <summary>
        /// The order is fixed by the constructor (tribe, leader, actor, cluster), and positions in
        /// VariantsIndexes follow it.
        /// </summary>
        private List<IVariantSolver> Solvers = new List<IVariantSolver>();
        private ISubjectOfLeadersComments SubjectOfLeadersComments;


        /// <summary>
        /// Every context that received a cached container. A context is added once per cached key,
        /// so it may appear more than once.
        /// </summary>
        protected static List<ICanHashSolverContext> ElementsWithHashedSolvers;

        /// <summary>
        /// Clears the cache on each registered context and then forgets them all. Later GetSolver
        /// calls therefore build fresh containers.
        /// </summary>
        public static void DeleteAllHashedSolvers() {
            if (ElementsWithHashedSolvers == null) {
                return;
            }
            for (int iElement = 0; iElement < ElementsWithHashedSolvers.Count; iElement++) {
                ICanHashSolverContext element = ElementsWithHashedSolvers[iElement];
                element.ClearHashedSolvers();
            }
            ElementsWithHashedSolvers.Clear();
        }
        /// <summary>
        /// Returns the container cached on the context under key when possible, and otherwise
        /// builds a new one. The key only selects the cache entry, while conditions are what the
        /// new container is built from.
        /// </summary>
        public static PCConditionVariantSolversContainer GetSolver(IReadOnlyCollection<PCConditionDescription> key, 
        PCCitizenManager citizenManager, PCActorsManager actorsManager, PCClusterManager clusterManager,
        IReadOnlyCollection<PCConditionDescription> conditions, IConditionContext context, IConditionDefaultContext preSetContext, 
        ISubjectOfLeadersComments subjectOfLeadersComments) {
            PCConditionVariantSolversContainer solver;

            ICanHashSolverContext contextWoPreset = context as ICanHashSolverContext;
            // A preset context makes the result specific to that preset, so the cache is neither
            // read nor written in that case.
            if (contextWoPreset != null && (preSetContext == null) && contextWoPreset.TryGetSolver(key, out solver) && solver != null) {
                return solver;
            }
            PCConditionVariantSolversContainer createdSolver = new PCConditionVariantSolversContainer(citizenManager, actorsManager, clusterManager, conditions, context, preSetContext, subjectOfLeadersComments);
            
            // Containers for promise quests, whether reached through a game event's quest or
            // through a quest context, are returned uncached.
            PCGameEventInstance gameEvent = context as PCGameEventInstance;
            if (gameEvent != null && gameEvent.Quest != null && gameEvent.Quest.IsPromiseQuest) {
                return createdSolver;
            }
            PCQuest quest = context as PCQuest;
            if (quest != null && quest.IsPromiseQuest) {
                return createdSolver;
            }

            // Registration happens before SetSolver so that DeleteAllHashedSolvers can later clear
            // this context.
            ICanHashSolverContext contextWoPresetEnd = context as ICanHashSolverContext;
            if (contextWoPresetEnd != null && (preSetContext == null)) {
                if (ElementsWithHashedSolvers == null) {
                    ElementsWithHashedSolvers = new List<ICanHashSolverContext>();
                }
                ElementsWithHashedSolvers.Add(contextWoPresetEnd);
                contextWoPresetEnd.SetSolver(key, createdSolver);
            }
            return createdSolver;
        }

        /// <summary>
        /// Builds a fresh container from the same inputs and compares its solvers pairwise with the
        /// cached ones. It logs and returns false at the first pair that differ.
        /// </summary>
        private static bool CheckIfCacheCorrect(PCConditionVariantSolversContainer cachedSolver, PCCitizenManager citizenManager, PCActorsManager actorsManager, PCClusterManager clusterManager,
        IReadOnlyCollection<PCConditionDescription> conditions, IConditionContext context, 
        IConditionDefaultContext preSetContext, ISubjectOfLeadersComments subjectOfLeadersComments) {
            PCConditionVariantSolversContainer newSolver = new PCConditionVariantSolversContainer(citizenManager, actorsManager, clusterManager, conditions, context, preSetContext, subjectOfLeadersComments);
            for (int i = 0; i < newSolver.Solvers.Count; i++) {
                IVariantSolver cachedInnerSolver = cachedSolver.Solvers[i];
                IVariantSolver newInnerSolver = newSolver.Solvers[i];
                if (!cachedInnerSolver.Compare(newInnerSolver)) {
                    Debug.LogError($"{nameof(PCConditionVariantSolversContainer)}: Cached solvers are incorrect. Solver of type {cachedInnerSolver.GetType()}");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Solvers are created in the order tribe, leader, actor, cluster. Each is created only
        /// when the context implements the matching interface, so a context implementing two of
        /// them yields two solvers.
        /// </summary>
        public PCConditionVariantSolversContainer(PCCitizenManager citizenManager, PCActorsManager actorsManager, PCClusterManager clusterManager,
        IReadOnlyCollection<PCConditionDescription> conditions, IConditionContext context, 
        IConditionDefaultContext preSetContext, ISubjectOfLeadersComments subjectOfLeadersComments) {
            SubjectOfLeadersComments = subjectOfLeadersComments;

            if (context is IConditionTribeContext) {
                Solvers.Add(new PCConditionVariantTribeSolver(citizenManager, conditions, context, preSetContext));
            }
            if (context is IConditionLeaderContext) {
                Solvers.Add(new PCConditionVariantLeaderSolver(citizenManager, conditions, context, preSetContext));
            }
            if (context is IConditionActorContext) {
                Solvers.Add(new PCConditionVariantActorSolver(citizenManager, actorsManager, conditions, context, preSetContext));
            }
            if (context is IConditionClusterContext) {
                Solvers.Add(new PCConditionVariantClusterSolver(clusterManager, conditions, context, preSetContext));
            }

            // AllConditions is rebuilt from the solvers, so conditions whose target has no solver
            // here are left out.
            VariantsIndexes = new List<List<int>>();
            AllConditions = new List<PCConditionDescription>();
            foreach (IVariantSolver solver in Solvers) {
                AllConditions.AddRange(solver.SelectedConditions);
            }
            // Fills VariantsIndexes with every combination, starting from the first solver and an
            // empty prefix.
            SetVariants(0, new List<int>());
        }


        /// <summary>
        /// Recursively builds the cartesian product of solver variants. For example, with 2 tribe
        /// variants, 0 leader variants and 3 actor variants, this yields 6 lists: [0,-1,0],
        /// [0,-1,1], [0,-1,2], [1,-1,0], [1,-1,1], [1,-1,2].
        /// </summary>
        private void SetVariants(int index, List<int> currentVariantIndexes) {
            // A solver with no variants still takes one pass, so it contributes -1 instead of
            // emptying the whole product.
            int solverVariantsCount = Math.Max(1, Solvers[index].VariantsCount);
            for (int i = 0; i < solverVariantsCount; i++) {
                List<int> tmpVariantIndexes = new List<int>(currentVariantIndexes);
                tmpVariantIndexes.Add(Solvers[index].VariantsCount > 0 ? i : -1);
                if (index < Solvers.Count - 1) {
                    SetVariants(index + 1, tmpVariantIndexes);
                    continue;
                }
                VariantsIndexes.Add(tmpVariantIndexes);
            }
        }


        /// <summary>
        /// Returns true only when every solver's ValidateCounts does.
        /// </summary>
        public bool ValidateCounts() {
            bool didMatch = true;
            foreach (IVariantSolver solver in Solvers) {
                // && short-circuits, so once one solver fails, the solvers after it are not asked.
                didMatch = didMatch && solver.ValidateCounts();
            }
            return didMatch;
        }
        public void SetVariantOfContexts(List<int> variantsIndexes) {
            // Only as many iterators as both lists cover are moved. Solvers beyond a shorter index
            // list keep their current variant.
            int contextCount = Math.Min(Solvers.Count, variantsIndexes.Count);
            for (int i = 0; i < contextCount; i++) {
                Solvers[i].VariantIterator = variantsIndexes[i];
            }
        }


        /// <summary>
        /// Selects the given combination and then lets each solver write it out. variantsIndexes
        /// must hold at least one entry per solver.
        /// </summary>
        public void SetResults(List<int> variantsIndexes) {
            SetVariantOfContexts(variantsIndexes);
            for (int i = 0; i < Solvers.Count; i++) {
                Solvers[i].SetResults(variantsIndexes[i]);
            }
        }


        public void ClearConditionContext() {
            foreach (IVariantSolver solver in Solvers) {
                solver.ClearConditionContext();
            }
        }


        public string GetContextId() {
            return "PCConditionVariantSolversContainer";
        }


        /// <summary>
        /// With no tribe solver present, this returns an empty list. The other getters below
        /// likewise fall back to null or false, and the setters do nothing.
        /// </summary>
        public List<int> GetTribeKeys() {
            foreach (IVariantSolver solver in Solvers) {
                IConditionTribeContext tribeSolver = solver as IConditionTribeContext;
                if (tribeSolver != null) {
                    return tribeSolver.GetTribeKeys();
                }
            }
            return new List<int>();
        }
        public PCCitizenTribe GetTribe(int id) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionTribeContext tribeSolver = solver as IConditionTribeContext;
                if (tribeSolver != null) {
                    return tribeSolver.GetTribe(id);
                }
            }
            return null;
        }
        public void SetTribe(int id, PCCitizenTribe tribe) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionTribeContext tribeSolver = solver as IConditionTribeContext;
                if (tribeSolver != null) {
                    tribeSolver.SetTribe(id, tribe);
                    return;
                }
            }
        }


        public List<int> GetLeaderKeys() {
            foreach (IVariantSolver solver in Solvers) {
                IConditionLeaderContext leaderSolver = solver as IConditionLeaderContext;
                if (leaderSolver != null) {
                    return leaderSolver.GetLeaderKeys();
                }
            }
            return new List<int>();
        }
        public PCCitizenLeader GetLeader(int id) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionLeaderContext leaderSolver = solver as IConditionLeaderContext;
                if (leaderSolver != null) {
                    return leaderSolver.GetLeader(id);
                }
            }
            return null;
        }
        public void SetLeader(int id, PCCitizenLeader leader) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionLeaderContext leaderSolver = solver as IConditionLeaderContext;
                if (leaderSolver != null) {
                    leaderSolver.SetLeader(id, leader);
                    return;
                }
            }
        }

        
        public List<int> GetActorKeys() {
            foreach (IVariantSolver solver in Solvers) {
                IConditionActorContext actorSolver = solver as IConditionActorContext;
                if (actorSolver != null) {
                    return actorSolver.GetActorKeys();
                }
            }
            return new List<int>();
        }
        public PCActorInstance GetActor(int id) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionActorContext actorSolver = solver as IConditionActorContext;
                if (actorSolver != null) {
                    return actorSolver.GetActor(id);
                }
            }
            return null;
        }
        public void SetActor(int id, PCActorInstance actor) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionActorContext actorSolver = solver as IConditionActorContext;
                if (actorSolver != null) {
                    actorSolver.SetActor(id, actor);
                    return;
                }
            }
        }
        /// <summary>
        /// False when no actor solver exists. Otherwise it reflects the actor solver's currently
        /// selected variant.
        /// </summary>
        public bool IsAnyActorAssigned() {
            foreach (IVariantSolver solver in Solvers) {
                IConditionActorContext actorSolver = solver as IConditionActorContext;
                if (actorSolver != null) {
                    return actorSolver.IsAnyActorAssigned();
                }
            }
            return false;
        }


        public List<int> GetClusterKeys() {
            foreach (IVariantSolver solver in Solvers) {
                IConditionClusterContext clusterSolver = solver as IConditionClusterContext;
                if (clusterSolver != null) {
                    return clusterSolver.GetClusterKeys();
                }
            }
            return new List<int>();
        }
        public PCCluster GetCluster(int id) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionClusterContext clusterSolver = solver as IConditionClusterContext;
                if (clusterSolver != null) {
                    return clusterSolver.GetCluster(id);
                }
            }
            return null;
        }
        public void SetCluster(int id, PCCluster cluster) {
            foreach (IVariantSolver solver in Solvers) {
                IConditionClusterContext clusterSolver = solver as IConditionClusterContext;
                if (clusterSolver != null) {
                    clusterSolver.SetCluster(id, cluster);
                    return;
                }
            }
        }


        public bool DidLeaderGetComment(PCCitizenLeader leader) {
            // Like the two methods below, this returns false when SubjectOfLeadersComments is
            // null.
            if (SubjectOfLeadersComments == null) {
                return false;
            }
            return SubjectOfLeadersComments.DidLeaderGetComment(leader);
        }
        public bool DoLeaderAgreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2) {
            if (SubjectOfLeadersComments == null) {
                return false;
            }
            return SubjectOfLeadersComments.DoLeaderAgreeWith(leader1, leader2);
        }
        public bool DoLeaderDisagreeWith(PCCitizenLeader leader1, PCCitizenLeader leader2) {
            if (SubjectOfLeadersComments == null) {
                return false;
            }
            return SubjectOfLeadersComments.DoLeaderDisagreeWith(leader1, leader2);
        }
    }
}
