/*
 * Base class for conditions whose target is a cluster. It follows the same dispatch as the other
 * target bases. CheckCondition casts the context to a cluster context and fetches the cluster by
 * TargetId. It then calls CheckClusterCondition with no extra context, or
 * CheckClusterAndTribeCondition with the tribe named by the description's additional id. The
 * comparison helpers compare with the description's operator and pass the outcome to
 * RefreshTraitQuotient.
 */
using PC.Citizens;
using PC.GameEvents;
using UnityEngine;
using IXRANEX;

namespace PC.Conditions
{
    public abstract class PCConditionCluster : PCCondition
    {
        /// <summary>
        /// Unlike the other target bases, Target is not sealed here, so subclasses may still
        /// override it.
        /// </summary>
        public override ETarget Target => ETarget.Cluster;

        protected bool TryCastToClusterContext(IConditionContext context, out IConditionClusterContext clusterContext)
        {
            // A context of the wrong type becomes null, gets logged, and leads to false.
            clusterContext = context as IConditionClusterContext;
            if (clusterContext == null)
            {
                Debug.LogError($"{nameof(PCConditionCluster)}.{nameof(TryCastToClusterContext)}: clusterContext is null - cast from {context}");
                return false;
            }
            return true;
        }

        protected sealed override bool CheckCondition(PCConditionDescription conditionDescription, IConditionContext context)
        {
            if (ExtraContextType == ExtraContextType.DoesNotExist)
            {
                // The cluster context itself is passed on to the hook, so subclasses can query it
                // further.
                return TryCastToClusterContext(context, out var clusterContext)
                    && CheckClusterCondition(clusterContext.GetCluster(conditionDescription.TargetId), conditionDescription, clusterContext);
            }
            else if (ExtraContextType == ExtraContextType.Tribe)
            {
                // Every step must succeed, or control falls through to false.
                if (
                    TryCastToClusterContext(context, out var clusterContext)
                 && TryCastToTribeContext(context, out var tribeContext)
                 && TryGetAdditionalId(conditionDescription, ETarget.Tribe, out var tribeId))
                {
                    var extraTribe = tribeContext.GetTribe(tribeId);
                    return CheckClusterAndTribeCondition(clusterContext.GetCluster(conditionDescription.TargetId), extraTribe, conditionDescription);
                }
            }
            // Also covers ExtraContextType values that this class does not handle, such as Leader.
            return false;
        }

        /// <summary>
        /// Both overloads always use conditionDescription.Operator and then pass the result, the
        /// operands and the operator to RefreshTraitQuotient.
        /// </summary>
        protected virtual bool CompareValues(int val1, int val2, PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool result = CompareValues(val1, val2, conditionDescription.Operator);
            RefreshTraitQuotient(result, val1, val2, conditionDescription, context);
            return result;
        }

        protected virtual bool CompareValues(float val1, float val2, PCConditionDescription conditionDescription, IConditionContext context)
        {
            bool result = CompareValues(val1, val2, conditionDescription.Operator);
            RefreshTraitQuotient(result, val1, val2, conditionDescription, context);
            return result;
        }

        /// <summary>
        /// Hook for the DoesNotExist mode. The base version only logs and returns false, so
        /// subclasses in that mode must override it.
        /// </summary>
        protected virtual bool CheckClusterCondition(PCCluster cluster, IConditionalDescription conditionalDescription, IConditionClusterContext context)
        {
            Debug.LogError($"{nameof(PCConditionLeader)}: {nameof(CheckClusterCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }

        /// <summary>
        /// Hook for the Tribe mode. It receives the cluster and the resolved tribe, and the base
        /// version logs and returns false.
        /// </summary>
        protected virtual bool CheckClusterAndTribeCondition(PCCluster cluster, PCCitizenTribe targetTribe, IConditionalDescription conditionalDescription)
        {
            Debug.LogError($"{nameof(PCConditionCluster)}: {nameof(CheckClusterAndTribeCondition)} should never be called." +
                $" Implement it in subclass with {nameof(ExtraContextType)} = {ExtraContextType} which is {GetType()}");
            return false;
        }
    }
}
