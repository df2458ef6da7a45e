/*
 * Builds a debug text from a condition context, copies entities between contexts, and reads one
 * entity by target kind. Contexts expose actors, leaders, clusters and tribes through separate
 * optional interfaces keyed by int. Each method therefore tests each interface with a type check
 * and handles only the kinds a context implements. CopyContextFrom works per kind and touches a
 * kind only when both source and destination implement its interface. TryGetContext instead takes
 * a context holding all four kinds and picks one by the target enum.
 */
using System.Linq;
using UnityEngine;
using PC.Actors;
using PC.Citizens;

namespace PC.Conditions
{
    public static class EConditionContext
    {
        /// <summary>
        /// Appends one " [Kind key]:name" segment per non-null entity, in the fixed order actors,
        /// leaders, clusters, tribes. A context that implements none of the interfaces, or holds
        /// only null entries, yields an empty string. For example, a tribe context with tribe 0 set
        /// gives " [Tribe 0]:" followed by the tribe name.
        /// </summary>
        public static string DebugString(this IConditionContext context)
        {
            string log = "";

            // log actors
            if (context is IConditionActorContext actorContext)
            {
                foreach (int actorKey in actorContext.GetActorKeys())
                {
                    PCActorInstance actorInstance = actorContext.GetActor(actorKey);
                    if (actorInstance != null)
                    {
                        log += $" [Actor {actorKey}]:" + actorInstance.GetLocalizedName();
                    }
                }
            }

            // log leader
            if (context is IConditionLeaderContext leaderContext)
            {
                foreach (int leaderKey in leaderContext.GetLeaderKeys())
                {
                    PCCitizenLeader leader = leaderContext.GetLeader(leaderKey);
                    if (leader != null)
                    {
                        log += $" [Leader {leaderKey}]:" + leader.Name;
                    }                    
                }
            }

            // log cluster
            if (context is IConditionClusterContext clusterContext)
            {
                foreach (int clusterKey in clusterContext.GetClusterKeys())
                {
                    PCCluster cluster = clusterContext.GetCluster(clusterKey);
                    if (cluster != null)
                    {
                        log += $" [Cluster {clusterKey}]:" + cluster.GetClusterName();
                    }                    
                }
            }

            // log tribe
            if (context is IConditionTribeContext tribeContext)
            {
                foreach (int tribeKey in tribeContext.GetTribeKeys())
                {
                    PCCitizenTribe tribe = tribeContext.GetTribe(tribeKey);
                    if (tribe != null)
                    {
                        log += $" [Tribe {tribeKey}]:" + tribe.GetName();
                    }                    
                }
            }

            return log;
        }

        /// <summary>
        /// With the defaults, the destination is cleared and then filled from the source. Passing
        /// clearContext false merges instead: with rewriteExistingContext true, source entries
        /// replace destination entries under the same key; with false, any key the destination
        /// already lists is kept. Null source entries are never written, so they cannot blank out a
        /// destination entry.
        /// </summary>
        public static void CopyContextFrom(this IConditionContext contextTo, IConditionContext contextFrom, bool clearContext = true, bool rewriteExistingContext = true)
        {
            // clear current context
            if (clearContext)
            {
                // Runs before any copying, so the key checks below see the destination as it is
                // after the clear.
                contextTo.ClearConditionContext();
            }

            // copy actors
            PCActorInstance actorInstance = null;
            if (contextFrom is IConditionActorContext actorContextFrom)
            {
                if (contextTo is IConditionActorContext actorContextTo)
                {
                    foreach (int actorKey in actorContextFrom.GetActorKeys())
                    {
                        // The destination key list is fetched again on each iteration, so a key
                        // written earlier in this loop is already visible here.
                        if (!actorContextTo.GetActorKeys().Contains(actorKey) || rewriteExistingContext)
                        {
                            actorInstance = actorContextFrom.GetActor(actorKey);
                            if (actorInstance != null)
                            {
                                actorContextTo.SetActor(actorKey, actorInstance);
                            }
                        }
                    }
                }
            }

            // copy leaders
            PCCitizenLeader leader = null;
            if (contextFrom is IConditionLeaderContext leaderContextFrom)
            {
                if (contextTo is IConditionLeaderContext leaderContextTo)
                {
                    foreach (int leaderKey in leaderContextFrom.GetLeaderKeys())
                    {
                        if (!leaderContextTo.GetLeaderKeys().Contains(leaderKey) || rewriteExistingContext)
                        {
                            leader = leaderContextFrom.GetLeader(leaderKey);
                            if (leader != null)
                            {
                                leaderContextTo.SetLeader(leaderKey, leader);
                            }
                        }
                    }
                }
            }           

            // copy clusters
            PCCluster cluster = null;
            if (contextFrom is IConditionClusterContext clusterContextFrom)
            {
                if (contextTo is IConditionClusterContext clusterContextTo)
                {
                    foreach (int clusterKey in clusterContextFrom.GetClusterKeys())
                    {
                        if (!clusterContextTo.GetClusterKeys().Contains(clusterKey) || rewriteExistingContext)
                        {
                            cluster = clusterContextFrom.GetCluster(clusterKey);
                            if (cluster != null)
                            {
                                clusterContextTo.SetCluster(clusterKey, cluster);
                            }
                        }
                    }
                }
            }

            // copy tribes
            PCCitizenTribe tribe = null;
            if (contextFrom is IConditionTribeContext tribeContextFrom)
            {
                if (contextTo is IConditionTribeContext tribeContextTo)
                {
                    foreach (int tribeKey in tribeContextFrom.GetTribeKeys())
                    {
                        if (!tribeContextTo.GetTribeKeys().Contains(tribeKey) || rewriteExistingContext)
                        {
                            tribe = tribeContextFrom.GetTribe(tribeKey);
                            if (tribe != null)
                            {
                                tribeContextTo.SetTribe(tribeKey, tribe);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entity that the context holds under the id for the given target kind. False
        /// when the target kind has no entity of type T or nothing is stored under the id.
        /// </summary>
        public static bool TryGetContext<T>(IConditionDefaultContext context, PCCondition.ETarget target, int id, out T result)
            where T : IXRANEX.VMSerializableScriptableObject
        {
            switch (target)
            {
                case PCCondition.ETarget.Tribe:
                    result = context.GetTribe(id) as T;
                    break;
                case PCCondition.ETarget.Leader:
                    result = context.GetLeader(id) as T;
                    break;
                case PCCondition.ETarget.Actor:
                    result = context.GetActor(id) as T;
                    break;
                case PCCondition.ETarget.Cluster:
                    result = context.GetCluster(id) as T;
                    break;
                // Only Tribe, Leader, Actor and Cluster are read; every other target kind, None
                // included, leaves result null.
                default:
                    result = null;
                    break;
            }

            return result != null;
        }
    }
}
