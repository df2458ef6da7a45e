using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Helper class responsible for managing localization parameters related to game entities such as leaders, actors, clusters, and tribes. 
/// Provides functionality to construct localized parameter maps for use in runtime contexts.
/// </summary>
/// @ingroup UI
public class PCLocalizationParametersHelper
{
    private const string LeaderKey = "Leader";
    private const string ActorKey = "Actor";
    private const string ClusterKey = "Cluster";
    private const string TribeKey = "Tribe";

    private const string Separator = ".";
    
    private const string IdeologySuffixKey = "MainIdeology";
    private const string LeaderSuffixKey = "Leader";
    private const string TitleSuffixKey = "Title";
    
    /// <summary>
    /// Constructs a dictionary of localization parameters based on the provided context by aggregating data about actors, clusters, leaders, and tribes.
    /// </summary>
    /// <param name="context">The context for condition evaluation, implementing optional interfaces for actor, cluster, leader, and tribe parameters.</param>
    /// <returns>A dictionary containing key-value pairs for localization parameters, ready for use in runtime localization processes.</returns>
    public static Dictionary<string, string> ParametersForContext(PC.Conditions.IConditionContext context)
    {
        // Keys have the form "<Kind> <index>" with an optional ".<Suffix>", e.g. actor 2 gives
        // "Actor 2" and "Actor 2.Title". The space and the dot are part of the key that localized
        // strings look up.
        Dictionary<string, string> parameters = new Dictionary<string, string>();
        // A context can implement several of these interfaces, and every one that it implements
        // adds its keys to the same dictionary. The four families use different prefixes, so they
        // never overwrite each other.
        if (context is PC.Conditions.IConditionActorContext actorContext)
        {
            foreach (int actorKey in actorContext.GetActorKeys())
            {
                PC.Actors.PCActorInstance actorInstance = actorContext.GetActor(actorKey);
                // A key that resolves to no instance is skipped, so its placeholder stays unfilled
                // rather than getting an empty value.
                if (actorInstance != null)
                {
                    AddActorParameters(actorInstance, actorKey, parameters);
                }
            }
        }

        if (context is PC.Conditions.IConditionLeaderContext leaderContext)
        {
            foreach (int leaderKey in leaderContext.GetLeaderKeys())
            {
                PC.Citizens.PCCitizenLeader leader = leaderContext.GetLeader(leaderKey);
                if (leader != null)
                {
                    AddLeadersParameters(leader, leaderKey, parameters);
                }
            }
        }

        if (context is PC.Conditions.IConditionClusterContext clusterContext)
        {
            foreach (int clusterKey in clusterContext.GetClusterKeys())
            {
                PC.PCCluster cluster = clusterContext.GetCluster(clusterKey);
                if (cluster != null)
                {
                    AddClusterParameters(cluster, clusterKey, parameters);
                }
            }
        }

        if (context is PC.Conditions.IConditionTribeContext tribeContext)
        {
            foreach (int tribeKey in tribeContext.GetTribeKeys())
            {
                PC.Citizens.PCCitizenTribe tribe = tribeContext.GetTribe(tribeKey);
                if (tribe != null)
                {
                    AddTribeParameters(tribe, tribeKey, parameters);
                }
            }
        }

        return parameters;
    }

    /// <summary>
    /// Adds localized actor-specific parameters to the provided dictionary for use in runtime localization processes.
    /// </summary>
    /// <param name="actor">The actor instance containing data about the character or entity.</param>
    /// <param name="index">The unique index associated with this actor for parameterization.</param>
    /// <param name="parameters">The target dictionary to which actor localization parameters will be added.</param>
    public static void AddActorParameters(PC.Actors.PCActorInstance actor, int index, Dictionary<string, string> parameters)
    {
        // The indexer assigns rather than adds, so a key listed twice keeps the last value
        // written, with no duplicate-key exception.
        parameters[$"{ActorKey} {index}"] = actor.GetLocalizedName();
        parameters[$"{ActorKey} {index}{Separator}{TitleSuffixKey}"] = actor.GetLocalizedTitle();
    }

    /// <summary>
    /// Adds parameters associated with a specific leader, including the leader's name, title, and tribe's ideology, to a dictionary.
    /// </summary>
    /// <param name="leader">The leader to extract information from.</param>
    /// <param name="index">The unique index assigned to the leader.</param>
    /// <param name="parameters">The dictionary where leader-related parameters will be added.</param>
    public static void AddLeadersParameters(PC.Citizens.PCCitizenLeader leader, int index, Dictionary<string, string> parameters)
    {
        parameters[$"{LeaderKey} {index}"] = leader.Name;
        // This reads through leader.Tribe with no null check, so a leader without a tribe throws
        // here.
        parameters[$"{LeaderKey} {index}{Separator}{IdeologySuffixKey}"] = leader.Tribe.GetFullIdeologyName();
        parameters[$"{LeaderKey} {index}{Separator}{TitleSuffixKey}"] = leader.Title;
    }

    /// <summary>
    /// Adds localized cluster-related parameters to the provided dictionary for use in runtime localization processes.
    /// </summary>
    /// <param name="cluster">The cluster instance whose name is added.</param>
    /// <param name="index">The unique index associated with this cluster for parameterization.</param>
    /// <param name="parameters">The target dictionary to which cluster localization parameters will be added.</param>
    public static void AddClusterParameters(PC.PCCluster cluster, int index, Dictionary<string, string> parameters)
    {
        parameters[$"{ClusterKey} {index}"] = cluster.GetClusterName();
    }
    
    /// <summary>
    /// Adds parameters associated with a specific tribe, including the tribe's name, leader, and ideology, to a dictionary.
    /// </summary>
    /// <param name="tribe">The tribe to extract information from.</param>
    /// <param name="index">The unique index assigned to the tribe.</param>
    /// <param name="parameters">The dictionary where tribe-related parameters will be added.</param>
    public static void AddTribeParameters(PC.Citizens.PCCitizenTribe tribe, int index, Dictionary<string, string> parameters)
    {
        parameters[$"{TribeKey} {index}"] = tribe.GetName();
        // This reads through TribeLeader with no null check, so a tribe without a leader throws
        // before the ideology entry is written.
        parameters[$"{TribeKey} {index}{Separator}{LeaderSuffixKey}"] = tribe.TribeLeader.Name;
        parameters[$"{TribeKey} {index}{Separator}{IdeologySuffixKey}"] = tribe.GetFullIdeologyName();
    }
}
