/*
 * Defines the base condition context and the specialised contexts conditions draw from. These are
 * integer-keyed slots for citizens, tribes, leaders, clusters and actors, a quest context, an
 * accessor for the full context, and a cache of variant solvers. Each keyed interface adds its own
 * key list, getter and setter on top of ClearConditionContext and GetContextId, which every
 * context inherits.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using PC.Actors;
using PC.Citizens;
using PC.Quests;

namespace PC.Conditions
{
    public enum ExtraContextType
    {
        None,
        Tribe,
        Leader,
        /// <summary>
        /// Another name for None: no extra context beyond the condition's own target.
        /// </summary>
        DoesNotExist = None,
    }

    public interface ICanHashSolverContext : IConditionContext
    {
        /// <summary>
        /// Solvers are cached under a collection of condition descriptions. Whether a lookup hits
        /// depends on how the implementation's storage compares these collections.
        /// </summary>
        bool TryGetSolver(IReadOnlyCollection<PCConditionDescription> key, out PCConditionVariantSolversContainer solver);
        void SetSolver(IReadOnlyCollection<PCConditionDescription> key, PCConditionVariantSolversContainer solver);

        /// <summary>
        /// Drops every cached solver, so the next TryGetSolver call misses until SetSolver stores
        /// one again.
        /// </summary>
        void ClearHashedSolvers();
    }

    
    public interface IConditionCitizenContext : IConditionContext
    {
        List<int> GetCitizenKeys();
        PCCitizen GetCitizen(int id);
        void SetCitizen(int id, PCCitizen citizen);
    }
    
    public interface IConditionTribeContext : IConditionContext
    {
        List<int> GetTribeKeys();
        PCCitizenTribe GetTribe(int id);
        void SetTribe(int id, PCCitizenTribe tribe);
    }
    public interface IConditionLeaderContext : IConditionContext
    {
        List<int> GetLeaderKeys();
        PCCitizenLeader GetLeader(int id);
        void SetLeader(int id, PCCitizenLeader leader);
    }
    public interface IConditionClusterContext : IConditionContext
    {
        List<int> GetClusterKeys();
        PCCluster GetCluster(int id);
        void SetCluster(int id, PCCluster leader);
    }

    public interface IConditionActorContext : IConditionContext
    {
        List<int> GetActorKeys();
        PCActorInstance GetActor(int id);
        void SetActor(int id, PCActorInstance actor);
        bool IsAnyActorAssigned();
    }
    
    public interface IConditionContext
    {
        void ClearConditionContext();
        string GetContextId();
    }

    public interface IConditionFullContext : IConditionContext
    {
        IConditionDefaultContext FullContext();
    }

    public interface IConditionQuestContext : IConditionContext
    {
        PCQuest GetQuest();
        IReadOnlyCollection<PCConditionDescription> QuestConditionDescriptions { get; }
        string QuestConditionDependencies { get; }
    }
}
